/*
 * Provides a borderless, topmost overlay window that shows a bitmap with per-pixel alpha, passes
 * mouse input through and never takes focus. Its normal painting is disabled, so content appears
 * only when Present is called. Present requires the window handle to exist, so the form must be
 * shown before frames are pushed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrisaTra {
    internal sealed class HoneyLayerForm : Form {
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        public HoneyLayerForm(Rectangle bounds) {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            ShowInTaskbar = false;
            TopMost = true;
        }

        protected override bool ShowWithoutActivation {
            get { return true; }
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // Layered is what allows UpdateLayeredWindow, transparent lets clicks fall through
                // to windows below, tool window keeps it out of the Alt+Tab list, and no-activate
                // stops clicks from focusing it.
                cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // A layered window should not draw its Form.BackColor. The
            // per-pixel alpha bitmap supplied through UpdateLayeredWindow is
            // the only visual surface for this trail.
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Painting is intentionally suppressed for the same reason above.
        }

        public void Present(Bitmap bitmap) {
            // Calls made before the handle exists or after disposal are silently ignored.
            if (bitmap == null || IsDisposed || !IsHandleCreated) {
                return;
            }

            IntPtr screenDc = IntPtr.Zero;
            IntPtr memoryDc = IntPtr.Zero;
            IntPtr bitmapHandle = IntPtr.Zero;
            IntPtr previousHandle = IntPtr.Zero;
            try {
                screenDc = NativeMethods.GetDC(IntPtr.Zero);
                memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
                // Creates a GDI bitmap copy of the frame that this method owns and frees in the
                // finally block.
                bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
                previousHandle = NativeMethods.SelectObject(memoryDc, bitmapHandle);

                NativeMethods.POINT source = new NativeMethods.POINT(0, 0);
                // The window is placed at its own Left and Top and takes the bitmap's size, so a
                // bitmap smaller than Bounds shrinks the window.
                NativeMethods.POINT destination = new NativeMethods.POINT(Left, Top);
                NativeMethods.SIZE size = new NativeMethods.SIZE(bitmap.Width, bitmap.Height);
                NativeMethods.BLENDFUNCTION blend = new NativeMethods.BLENDFUNCTION();
                blend.BlendOp = NativeMethods.AC_SRC_OVER;
                blend.SourceConstantAlpha = 255;
                // Per-pixel alpha from the bitmap is used with a constant alpha of 255, so nothing
                // is dimmed further; this mode expects premultiplied pixel data.
                blend.AlphaFormat = NativeMethods.AC_SRC_ALPHA;

                NativeMethods.UpdateLayeredWindow(
                    Handle,
                    screenDc,
                    ref destination,
                    ref size,
                    memoryDc,
                    ref source,
                    0,
                    ref blend,
                    NativeMethods.ULW_ALPHA);
            } finally {
                // The previous object is selected back before the bitmap is deleted, since GDI
                // should not delete a bitmap still selected into a DC; each handle is released
                // only if it was obtained.
                if (previousHandle != IntPtr.Zero && memoryDc != IntPtr.Zero) {
                    NativeMethods.SelectObject(memoryDc, previousHandle);
                }
                if (bitmapHandle != IntPtr.Zero) {
                    NativeMethods.DeleteObject(bitmapHandle);
                }
                if (memoryDc != IntPtr.Zero) {
                    NativeMethods.DeleteDC(memoryDc);
                }
                if (screenDc != IntPtr.Zero) {
                    NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }
    }
}
