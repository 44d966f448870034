/*
 * Holds the user's preferences and round-trips them through a key=value text file in the roaming
 * application-data folder. Load starts from the field defaults and overrides each recognised key,
 * clamping numbers to fixed ranges. Save writes every key back with the same clamps and encodings,
 * so a saved file reloads to the same values. The static tables hold labels, pixel speeds, size
 * percentages and trail widths whose lengths match those ranges.
 */
using System;
using System.Drawing;
using System.IO;

namespace BrisaTra {
    internal sealed class BeeSettings {
        /// <summary>
        /// Thirteen entries, the same count as the 1 to 13 range SizeLevel is clamped to.
        /// </summary>
        public static readonly int[] SizePercents = new int[] {40, 50, 63, 80, 100, 125, 150, 175, 200, 225, 250, 275, 300};
        public static readonly string[] SpeedLabels = new string[] {
            "Ultra slow",
            "Very slow",
            "Slow",
            "Relaxed",
            "Easy",
            "Normal",
            "Quick",
            "Fast",
            "Very fast",
            "Turbo",
            "Extreme",
            "Maximum"
        };
        /// <summary>
        /// Twelve entries, paired with the twelve SpeedLabels and the 1 to 12 range of SpeedLevel.
        /// </summary>
        public static readonly double[] SpeedPixels = new double[] {18, 28, 42, 60, 82, 110, 145, 190, 250, 325, 420, 540};
        public static readonly string[] FitLabels = new string[] {"Fill", "Fit", "Stretch", "Center"};
        public static readonly string[] TrailLabels = new string[] {"Off", "Honey Trail", "Image Reveal"};
        /// <summary>
        /// Eight entries, matching the 1 to 8 range of TrailWidthLevel.
        /// </summary>
        public static readonly int[] TrailWidths = new int[] {18, 26, 36, 50, 68, 90, 120, 160};

        /// <summary>
        /// These initialisers are the values used when the file is missing, a key is absent or its
        /// value does not parse.
        /// </summary>
        public int BeeCount = 18;
        public int SpeedLevel = 6;
        public int SizeLevel = 5;
        public bool KillOnHover = true;
        public bool ExitOnMouseMove = false;
        public int DisplayMode = 0; // 0 = transparent, 1 = background image/black
        public string BackgroundImagePath = "";
        public int BackgroundFit = 0; // 0 fill, 1 fit, 2 stretch, 3 center
        public int TrailMode = 0; // 0 off, 1 honey trail, 2 image reveal
        public int TrailWidthLevel = 5;
        public Color HoneyColor = Color.FromArgb(255, 194, 52);
        public int HoneyTransparency = 64;
        public string TrailImagePath = "";
        public int TrailImageFit = 0; // 0 fill, 1 fit, 2 stretch, 3 center
        public bool AutoCheckUpdates = true;
        /// <summary>
        /// Zero means no check is recorded; Load ignores zero or negative stored values.
        /// </summary>
        public long LastUpdateCheckUtcTicks = 0;

        /// <summary>
        /// Resolved on each access from the roaming ApplicationData folder plus two fixed
        /// subfolders; SettingsFile and the image library both build on it.
        /// </summary>
        public static string SettingsFolder {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelleMex Development",
                    "Bee Flight");
            }
        }

        public static string SettingsFile {
            get { return Path.Combine(SettingsFolder, "settings.ini"); }
        }

        public static BeeSettings Load() {
            BeeSettings s = new BeeSettings();
            // Any exception while reading ends parsing and returns s as it stands, so keys parsed
            // before the failure keep their values.
            try {
                if (!File.Exists(SettingsFile)) {
                    return s;
                }

                string[] lines = File.ReadAllLines(SettingsFile);
                foreach (string raw in lines) {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '=', since both lack a
                    // key.
                    if (eq <= 0) {
                        continue;
                    }

                    // Keys match case-insensitively; if a key repeats, the last line wins.
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim();
                    int iv;

                    if (key == "bees" && int.TryParse(value, out iv)) {
                        s.BeeCount = Clamp(iv, 3, 60);
                    } else if (key == "speed" && int.TryParse(value, out iv)) {
                        s.SpeedLevel = Clamp(iv, 1, 12);
                    } else if (key == "size" && int.TryParse(value, out iv)) {
                        s.SizeLevel = Clamp(iv, 1, 13);
                    } else if (key == "killonhover") {
                        // Anything other than 0, false or off counts as on, so an empty value or
                        // 'no' enables the option.
                        s.KillOnHover = !(value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase));
                    } else if (key == "exitonmousemove") {
                        s.ExitOnMouseMove = !(value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase));
                    } else if (key == "mode") {
                        // Only the word background selects mode 1; any other value falls back to
                        // transparent.
                        s.DisplayMode = value.Equals("background", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    } else if (key == "background") {
                        s.BackgroundImagePath = value;
                    } else if (key == "fit" && int.TryParse(value, out iv)) {
                        s.BackgroundFit = Clamp(iv, 0, 3);
                    } else if (key == "trail" && int.TryParse(value, out iv)) {
                        s.TrailMode = Clamp(iv, 0, 2);
                    } else if (key == "trailwidth" && int.TryParse(value, out iv)) {
                        s.TrailWidthLevel = Clamp(iv, 1, 8);
                    } else if (key == "honeycolor") {
                        string[] parts = value.Split(',');
                        int r;
                        int g;
                        int b;
                        // Needs exactly three integers: '255,194' is ignored, and '300,-5,10'
                        // becomes 255,0,10. FromArgb with three values makes the colour fully
                        // opaque.
                        if (parts.Length == 3 && int.TryParse(parts[0], out r) && int.TryParse(parts[1], out g) && int.TryParse(parts[2], out b)) {
                            s.HoneyColor = Color.FromArgb(Clamp(r, 0, 255), Clamp(g, 0, 255), Clamp(b, 0, 255));
                        }
                    } else if (key == "honeytransparency" && int.TryParse(value, out iv)) {
                        // Capped at 90 rather than 100, in both Load and Save.
                        s.HoneyTransparency = Clamp(iv, 0, 90);
                    } else if (key == "trailimage") {
                        s.TrailImagePath = value;
                    } else if (key == "trailfit" && int.TryParse(value, out iv)) {
                        s.TrailImageFit = Clamp(iv, 0, 3);
                    } else if (key == "autoupdate") {
                        s.AutoCheckUpdates = !(value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase));
                    } else if (key == "lastupdatecheck") {
                        long updateTicks;
                        if (long.TryParse(value, out updateTicks) && updateTicks > 0) {
                            s.LastUpdateCheckUtcTicks = updateTicks;
                        }
                    }
                }
            } catch {
                // Use defaults.
            }
            return s;
        }

        /// <summary>
        /// Unlike Load, Save lets I/O exceptions reach the caller. Values are clamped again on
        /// write, so out-of-range fields set in memory are saved in range, and null paths are
        /// written as empty.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(SettingsFolder);
            string[] lines = new string[] {
                "bees=" + Clamp(BeeCount, 3, 60),
                "speed=" + Clamp(SpeedLevel, 1, 12),
                "size=" + Clamp(SizeLevel, 1, 13),
                "killonhover=" + (KillOnHover ? "1" : "0"),
                "exitonmousemove=" + (ExitOnMouseMove ? "1" : "0"),
                "mode=" + (DisplayMode == 1 ? "background" : "transparent"),
                "background=" + (BackgroundImagePath ?? ""),
                "fit=" + Clamp(BackgroundFit, 0, 3),
                "trail=" + Clamp(TrailMode, 0, 2),
                "trailwidth=" + Clamp(TrailWidthLevel, 1, 8),
                "honeycolor=" + HoneyColor.R + "," + HoneyColor.G + "," + HoneyColor.B,
                "honeytransparency=" + Clamp(HoneyTransparency, 0, 90),
                "trailimage=" + (TrailImagePath ?? ""),
                "trailfit=" + Clamp(TrailImageFit, 0, 3),
                "autoupdate=" + (AutoCheckUpdates ? "1" : "0"),
                "lastupdatecheck=" + LastUpdateCheckUtcTicks
            };
            File.WriteAllLines(SettingsFile, lines);
        }

        /// <summary>
        /// Assumes lo is not above hi; for example Clamp(75, 3, 60) returns 60 and Clamp(-1, 0, 3)
        /// returns 0.
        /// </summary>
        public static int Clamp(int v, int lo, int hi) {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
