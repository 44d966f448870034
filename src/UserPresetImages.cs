/*
 * Manages a folder of user-chosen images under the settings folder: listing supported files,
 * copying new ones in under unique names, and deleting only files inside that folder. A one-time
 * migration, guarded by a marker file, clears three named images from an older folder before the
 * library is used. Most methods swallow file-system errors and still ensure the folder exists,
 * while AddImage and RemoveImage report problems by throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace BrisaTra {
    internal static class UserPresetImages {
        private static readonly string[] SupportedExtensions = new string[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
        private static readonly string[] LegacyBundledFiles = new string[] {
            "flower-garden-pink-orange.jpg",
            "flower-mix-bright-bouquet.jpg",
            "wildflower-rainbow.jpg"
        };

        public static string PresetFolder {
            get { return Path.Combine(BeeSettings.SettingsFolder, "Saved Images"); }
        }

        private static string MigrationMarker {
            get { return Path.Combine(BeeSettings.SettingsFolder, ".user-image-library-v1"); }
        }

        public static void EnsureFolder() {
            try {
                Directory.CreateDirectory(PresetFolder);
            } catch {
                // Image preset still works even if the library cannot be populated.
            }
        }

        /// <summary>
        /// The marker is written only after the cleanup, so if writing it fails the cleanup runs
        /// again on the next call; the deletions are harmless to repeat.
        /// </summary>
        public static void MigrateLegacyBundledPresets() {
            try {
                Directory.CreateDirectory(BeeSettings.SettingsFolder);
                if (File.Exists(MigrationMarker)) {
                    EnsureFolder();
                    return;
                }

                string oldFolder = Path.Combine(BeeSettings.SettingsFolder, "Preset Images");
                for (int i = 0; i < LegacyBundledFiles.Length; i++) {
                    string oldFile = Path.Combine(oldFolder, LegacyBundledFiles[i]);
                    // Each file is tried on its own so one locked file does not stop the others.
                    try {
                        if (File.Exists(oldFile)) {
                            File.Delete(oldFile);
                        }
                    } catch {
                        // If the user has the old folder open, leave it in place.
                    }
                }

                try {
                    // Deleted only when it holds no files and non-recursively, so anything else
                    // the user added there is kept.
                    if (Directory.Exists(oldFolder) && Directory.GetFiles(oldFolder).Length == 0) {
                        Directory.Delete(oldFolder, false);
                    }
                } catch {
                }

                EnsureFolder();
                File.WriteAllText(
                    MigrationMarker,
                    "BelleMex Bee Flight 0.11 user-managed image library." + "\r\n" + "Bundled 0.10 flower presets removed." + "\r\n");
            } catch {
                EnsureFolder();
            }
        }

        /// <summary>
        /// Returns the files whose extension matches the list case-insensitively, sorted by path
        /// ignoring case; a listing error yields an empty list rather than an exception.
        /// </summary>
        public static List<UserPresetImageInfo> GetItems() {
            List<UserPresetImageInfo> items = new List<UserPresetImageInfo>();
            EnsureFolder();
            try {
                string[] files = Directory.GetFiles(PresetFolder);
                Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
                for (int i = 0; i < files.Length; i++) {
                    string ext = Path.GetExtension(files[i]);
                    bool supported = false;
                    for (int k = 0; k < SupportedExtensions.Length; k++) {
                        if (string.Equals(ext, SupportedExtensions[k], StringComparison.OrdinalIgnoreCase)) {
                            supported = true;
                            break;
                        }
                    }
                    if (supported) {
                        items.Add(new UserPresetImageInfo(files[i]));
                    }
                }
            } catch {
            }
            return items;
        }

        public static string AddImage(string sourcePath) {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) {
                throw new FileNotFoundException("The selected image could not be found.", sourcePath);
            }

            // Decoding throws for files that are not readable images, so nothing is copied in that
            // case.
            using (Image ignored = Image.FromFile(sourcePath)) {
                // Validate before copying.
            }

            EnsureFolder();
            string safeName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            if (string.IsNullOrWhiteSpace(safeName)) {
                safeName = "Saved Image";
            }
            string ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(ext)) {
                ext = ".png";
            }

            // Picks the first free name: if Rose.jpg exists the copy becomes Rose (2).jpg, then
            // Rose (3).jpg, and so on.
            string destination = Path.Combine(PresetFolder, safeName + ext);
            int suffix = 2;
            while (File.Exists(destination)) {
                destination = Path.Combine(PresetFolder, safeName + " (" + suffix + ")" + ext);
                suffix += 1;
            }

            // Overwrite is off, so a file created under the chosen name after the check makes the
            // copy throw instead of replacing it.
            File.Copy(sourcePath, destination, false);
            return destination;
        }

        public static void RemoveImage(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                return;
            }
            string full = Path.GetFullPath(path);
            // The trailing separator stops a sibling folder whose name merely starts with Saved
            // Images from passing the prefix test, and GetFullPath resolves .. segments before the
            // comparison.
            string root = Path.GetFullPath(PresetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Only images saved in the Bee Flight image library can be removed here.");
            }
            // A path inside the library that no longer exists is not an error.
            if (File.Exists(full)) {
                File.Delete(full);
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with an underscore and trims, so
        /// a:b becomes a_b, and a name of only spaces becomes empty, which AddImage replaces with
        /// Saved Image.
        /// </summary>
        private static string SanitizeFileName(string name) {
            if (name == null) {
                return "";
            }
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++) {
                name = name.Replace(invalid[i], '_');
            }
            return name.Trim();
        }
    }

    /// <summary>
    /// One image in the saved-image library; the lists show its Name.
    /// </summary>
    internal sealed class UserPresetImageInfo {
        public readonly string Path;
        public readonly string Name;

        public UserPresetImageInfo(string path) {
            Path = path;
            // The class name is spelled out because the Path field hides System.IO.Path inside
            // this type.
            Name = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public override string ToString() {
            return Name;
        }
    }
}
