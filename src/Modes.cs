namespace BrisaTra {
    /// <summary>
    /// Values of BeeSettings.DisplayMode (0 = transparent, 1 = background image/black).
    /// </summary>
    internal static class DisplayMode {
        public const int TransparentOverlay = 0;
    }

    /// <summary>
    /// Values of BeeSettings.TrailMode (0 off, 1 honey trail, 2 image reveal).
    /// </summary>
    internal static class TrailMode {
        public const int None = 0;
        public const int Honey = 1;
        public const int ImageReveal = 2;
    }
}
