/*
 * Loads an image file into a detached bitmap and draws a bitmap onto a black canvas of a requested
 * size in one of four placement modes. LoadImageCopy returns null for a blank or missing path, and
 * Render treats a null source as a plain black canvas, so the two can be chained without checks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace BrisaTra {
    internal static class BackgroundRenderer {
        public static Bitmap LoadImageCopy(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                return null;
            }

            using (Image image = Image.FromFile(path)) {
                return new Bitmap(image);
            }
        }

        public static Bitmap Render(Size size, Bitmap source, int fitMode) {
            // Bitmap rejects zero or negative sizes, so each side is at least one pixel.
            Bitmap canvas = new Bitmap(
                Math.Max(1, size.Width),
                Math.Max(1, size.Height),
                PixelFormat.Format32bppPArgb);

            using (Graphics g = Graphics.FromImage(canvas)) {
                g.Clear(Color.Black);
                if (source == null) {
                    return canvas;
                }

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;

                RectangleF destination;
                if (fitMode == 2) {
                    destination = new RectangleF(0, 0, canvas.Width, canvas.Height);
                } else if (fitMode == 3) {
                    float x = (canvas.Width - source.Width) / 2f;
                    float y = (canvas.Height - source.Height) / 2f;
                    destination = new RectangleF(x, y, source.Width, source.Height);
                } else {
                    float scaleX = (float)canvas.Width / source.Width;
                    float scaleY = (float)canvas.Height / source.Height;
                    // Fit (1) takes the smaller ratio and Fill (any other code) the larger: an
                    // 800x600 canvas with a 400x400 source gives ratios 2 and 1.5, so Fit draws
                    // 600x600 at x=100 and Fill draws 800x800 at y=-100, cropping the overflow.
                    float scale = fitMode == 1 ? Math.Min(scaleX, scaleY) : Math.Max(scaleX, scaleY);
                    float width = source.Width * scale;
                    float height = source.Height * scale;
                    destination = new RectangleF((canvas.Width - width) / 2f, (canvas.Height - height) / 2f, width, height);
                }

                g.DrawImage(source, destination);
            }

            return canvas;
        }
    }
}
