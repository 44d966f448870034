/*
 * Shows a small animated bee scene as a borderless window embedded in a host window given by
 * handle, sized to that host's client area. The constructor renders an optional background and
 * creates the bees. Shown reparents the form into the host and starts a timer of about 30 ticks
 * per second. Each tick moves and bounces the bees, advances their wing frames, follows host
 * resizes every half second, and closes the form once the host window is gone. Paint draws the
 * background and then each bee rotated to its heading; FormClosed stops the timer and releases the
 * bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrisaTra {
    internal sealed class EmbeddedPreviewForm : Form {
        /// <summary>
        /// Position in client pixels, velocity in pixels per tick, animation frame 0 to 6, and a
        /// draw scale between 0.18 and 0.31.
        /// </summary>
        private sealed class PreviewBee {
            public float X;
            public float Y;
            public float DX;
            public float DY;
            public int Frame;
            public int Tick;
            public float Scale;
        }

        private readonly IntPtr _parent;
        private readonly Bitmap _sprite;
        private readonly Bitmap _background;
        private readonly List<PreviewBee> _bees;
        private readonly Timer _timer;
        private readonly Random _random;
        /// <summary>
        /// Time of the last host size check; throttles resize polling to one check per 500 ms.
        /// </summary>
        private DateTime _lastParentCheck;

        public EmbeddedPreviewForm(IntPtr parent, BeeSettings settings) {
            _parent = parent;
            _bees = new List<PreviewBee>();
            _timer = new Timer();
            _random = new Random();
            _lastParentCheck = DateTime.UtcNow;
            _sprite = SpriteLoader.LoadBeeSprite();

            NativeMethods.RECT r;
            int width = 320;
            int height = 240;
            // Uses 320x240 when there is no host or its rectangle can't be read, and never goes
            // below 64x48.
            if (parent != IntPtr.Zero && NativeMethods.GetClientRect(parent, out r)) {
                width = Math.Max(64, r.Right - r.Left);
                height = Math.Max(48, r.Bottom - r.Top);
            }

            if (settings.DisplayMode == 1) {
                Bitmap image = null;
                try { image = BackgroundRenderer.LoadImageCopy(settings.BackgroundImagePath); } catch { }
                // The background is rendered once at the starting size; later host resizes only
                // stretch it, because OnPaintBackground draws it into ClientRectangle. The loaded
                // source image is disposed right after rendering.
                _background = BackgroundRenderer.Render(new Size(width, height), image, settings.BackgroundFit);
                if (image != null) image.Dispose();
            }

            // No autoscaling, so the pixel size taken from the host is not changed by DPI scaling.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = Point.Empty;
            ClientSize = new Size(width, height);
            ShowInTaskbar = false;
            TopMost = false;
            BackColor = Color.Black;
            DoubleBuffered = true;

            // Half the configured bee count, clamped to 3..9; for example BeeCount 4 gives 3 and
            // BeeCount 30 gives 9.
            int count = Math.Max(3, Math.Min(9, settings.BeeCount / 2));
            for (int i = 0; i < count; i++) {
                PreviewBee bee = new PreviewBee();
                // Starts bees 20 px inside the edges; Max(1, ...) keeps the range positive in tiny
                // hosts, e.g. width 64 gives X in 20..44.
                bee.X = (float)(_random.NextDouble() * Math.Max(1, width - 40) + 20);
                bee.Y = (float)(_random.NextDouble() * Math.Max(1, height - 40) + 20);
                double angle = _random.NextDouble() * Math.PI * 2.0;
                // Speed of 0.6 to 2.0 px per tick, split along a random direction.
                float speed = 0.6f + (float)_random.NextDouble() * 1.4f;
                bee.DX = (float)Math.Cos(angle) * speed;
                bee.DY = (float)Math.Sin(angle) * speed;
                bee.Scale = 0.18f + (float)_random.NextDouble() * 0.13f;
                _bees.Add(bee);
            }

            _timer.Interval = 33;
            _timer.Tick += delegate {
                // Checked first on every tick so the form closes itself as soon as the host window
                // is destroyed.
                if (_parent == IntPtr.Zero || !NativeMethods.IsWindow(_parent)) { _timer.Stop(); Close(); return; }
                for (int i = 0; i < _bees.Count; i++) {
                    PreviewBee bee = _bees[i];
                    bee.X += bee.DX;
                    bee.Y += bee.DY;
                    // Flips a velocity only while the bee is moving outward past the 8 px margin,
                    // so a bee already outside does not reverse again on every tick.
                    if ((bee.X < 8 && bee.DX < 0) || (bee.X > ClientSize.Width - 8 && bee.DX > 0)) bee.DX = -bee.DX;
                    if ((bee.Y < 8 && bee.DY < 0) || (bee.Y > ClientSize.Height - 8 && bee.DY > 0)) bee.DY = -bee.DY;
                    bee.Tick++;
                    // The frame advances every second tick through 7 frames, about 15 frames per
                    // second at a 33 ms interval.
                    if (bee.Tick >= 2) { bee.Tick = 0; bee.Frame = (bee.Frame + 1) % 7; }
                }
                if ((DateTime.UtcNow - _lastParentCheck).TotalMilliseconds > 500) {
                    _lastParentCheck = DateTime.UtcNow;
                    NativeMethods.RECT rect;
                    if (NativeMethods.GetClientRect(_parent, out rect)) {
                        int newWidth = Math.Max(64, rect.Right - rect.Left);
                        int newHeight = Math.Max(48, rect.Bottom - rect.Top);
                        // MoveWindow runs only when the size actually changed, which avoids a
                        // relayout every half second.
                        if (newWidth != Width || newHeight != Height) NativeMethods.MoveWindow(Handle, 0, 0, newWidth, newHeight, true);
                    }
                }
                Invalidate();
            };
            // Reparenting waits until Shown, when the window handle exists, and the timer starts
            // only after embedding.
            Shown += delegate {
                if (_parent != IntPtr.Zero) {
                    NativeMethods.SetParent(Handle, _parent);
                    NativeMethods.RECT rect;
                    if (NativeMethods.GetClientRect(_parent, out rect)) {
                        NativeMethods.MoveWindow(Handle, 0, 0, Math.Max(64, rect.Right - rect.Left), Math.Max(48, rect.Bottom - rect.Top), true);
                    }
                }
                _timer.Start();
            };
            FormClosed += delegate {
                _timer.Stop();
                _timer.Dispose();
                if (_background != null) _background.Dispose();
                _sprite.Dispose();
            };
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Overridden so the whole client area is covered by the rendered image, or by dark
            // gray when there is none.
            if (_background != null) e.Graphics.DrawImage(_background, ClientRectangle);
            else e.Graphics.Clear(Color.FromArgb(22, 22, 22));
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            for (int i = 0; i < _bees.Count; i++) {
                PreviewBee bee = _bees[i];
                const int frameWidth = 69;
                const int frameHeight = 90;
                // The sprite is a horizontal strip of 69x90 frames, so frame n starts at x = 69n.
                Rectangle source = new Rectangle(bee.Frame * frameWidth, 0, frameWidth, frameHeight);
                // Save and Restore keep each bee's translate, rotate and scale from piling onto
                // the next bee.
                var state = e.Graphics.Save();
                e.Graphics.TranslateTransform(bee.X, bee.Y);
                // Atan2 gives 0 degrees for rightward motion; adding 90 turns a sprite drawn
                // facing up toward its velocity, so moving straight down gives 180.
                float angle = (float)(Math.Atan2(bee.DY, bee.DX) * 180.0 / Math.PI + 90.0);
                e.Graphics.RotateTransform(angle);
                e.Graphics.ScaleTransform(bee.Scale, bee.Scale);
                // The destination is centred on the origin (about half of 69x90), so rotation and
                // scaling pivot around the bee's middle.
                e.Graphics.DrawImage(_sprite, new Rectangle(-35, -45, frameWidth, frameHeight), source, GraphicsUnit.Pixel);
                e.Graphics.Restore(state);
            }
        }
    }
}
