/*
 * Loads the bee sprite embedded as a manifest resource and returns a standalone Bitmap copy, so
 * the stream can be closed; a missing resource throws rather than returning null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace BrisaTra {
    internal static class SpriteLoader {
        public static Bitmap LoadBeeSprite() {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream("BrisaTra.bee.png")) {
                if (stream == null) {
                    throw new InvalidOperationException("Embedded bee sprite was not found.");
                }

                using (Image image = Image.FromStream(stream)) {
                    return new Bitmap(image);
                }
            }
        }
    }
}
