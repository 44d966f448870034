/*
 * Checks the rules and error paths of rendering, argument parsing, settings, the preset library
 * and update checks. The checks either call members directly, some reached by reflection through
 * Ui, or launch the program through Programs and watch how it exits and what it writes. Home sets
 * up the settings files each test reads, and Dialogs records the message boxes shown while it is
 * active. The tests that call Programs.Vendor reset it to null in finally so that no later test
 * inherits a release source.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrisaTra.Tests {
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests {
        [Theory]
        [InlineData(-1, "KKK")]
        [InlineData(0, "BBB")]
        [InlineData(1, "RKB")]
        [InlineData(2, "RBB")]
        [InlineData(3, "KKR")]
        public void Background_fits_fill_fit_stretch_center_and_no_source(int fit, string expected) {
            // The source is 40x20: blue, with a red band across its left 10 columns.
            using (Bitmap source = new Bitmap(40, 20)) {
                using (Graphics g = Graphics.FromImage(source)) {
                    g.Clear(Color.Blue);
                    g.FillRectangle(Brushes.Red, 0, 0, 10, 20);
                }
                // With a 100x100 canvas, fill scales the source by 5 to 200x100 and crops 50 px
                // from each side, pushing the red band off the canvas (BBB). Fit scales by 2.5 to
                // 100x50 at y 25..75, with the red band at x 0..25 (RKB). Stretch gives the red
                // band at x 0..25 over the full height (RBB). Center places the unscaled source at
                // 30..70 x 40..60, so only (35,50) is red (KKR). A fit of -1 passes no source and
                // expects black everywhere.
                using (Bitmap canvas = BackgroundRenderer.Render(new Size(100, 100), fit < 0 ? null : source, Math.Max(0, fit))) {
                    string seen = string.Concat(new[] { new Point(10, 50), new Point(50, 10), new Point(35, 50) }.Select(p => {
                        Color c = canvas.GetPixel(p.X, p.Y);
                        // Each probe becomes a letter: strong red, else strong blue, else
                        // near-black (channel sum under 30), else '?', which no expected string
                        // contains.
                        return c.R > 200 ? 'R' : c.B > 200 ? 'B' : c.R + c.G + c.B < 30 ? 'K' : '?';
                    }));
                    Assert.Equal(expected, seen);
                }
            }
        }

        [Theory]
        [InlineData(123, "/p:123")]
        [InlineData(123, "/p", "123")]
        [InlineData(77, "/p:", "77")]
        public void Preview_handle_is_read_after_the_colon_or_from_the_next_argument(long expected, params string[] args) {
            // The args array is wrapped in an object[] so reflection passes it as the single
            // string[] parameter rather than spreading it into separate arguments.
            Assert.Equal(new IntPtr(expected), (IntPtr)Ui.Call(typeof(Program), null, "ParsePreviewHandle", new object[] { args }));
        }

        [Theory]
        [InlineData("/p 0")]
        [InlineData("/p:junk")]
        [InlineData("/p 4194303")]
        public void Preview_with_a_zero_unparsable_or_dead_handle_ends_quietly(string args) {
            using (Home home = new Home()) {
                Process run = Programs.BrisaTra(args);
                // The program must exit within 10 s with code 0 and write no error log for any of
                // these handles.
                Assert.True(run.WaitForExit(10000));
                Assert.Equal(0, run.ExitCode);
                Assert.False(File.Exists(home.ErrorLog));
            }
        }

        [Fact]
        public void Preview_bees_left_outside_a_shrunken_host_fly_back_in() {
            using (new Home("bees=6")) {
                Form host = new Form { ClientSize = new Size(320, 240) };
                host.Show();
                EmbeddedPreviewForm preview = new EmbeddedPreviewForm(host.Handle, BeeSettings.Load());
                preview.Show();
                host.ClientSize = new Size(200, 150);
                // The pump stops early once the preview has followed the host's shrink. Otherwise
                // it runs out after 1.5 s, which the next assertion catches, because outside < 350
                // holds only if the width fell below 250.
                Ui.Pump(1500, () => preview.ClientSize.Width < 250);
                float outside = preview.ClientSize.Width + 100;
                Assert.True(outside < 350);
                object bee = Ui.Get<System.Collections.IList>(preview, "_bees")[0];
                // X and DX are set by reflection, so they must stay public fields. The bee is
                // placed 100 px beyond the right edge and keeps moving outward.
                bee.GetType().GetField("X").SetValue(bee, outside);
                bee.GetType().GetField("DX").SetValue(bee, 1.5f);
                Ui.Pump(1000);
                // Within a second the bee must be at least 10 px back toward the visible area
                // despite its outward speed.
                Assert.True(Ui.Get<float>(bee, "X") < outside - 10);
                preview.Close();
                host.Close();
            }
        }

        [Fact]
        public void Settings_malformed_lines_and_values_leave_the_defaults() {
            // Each entry is malformed in its own way: no key, no '=', an empty value, a
            // non-number, a colour with too few parts, a negative tick count and a non-numeric
            // fit.
            using (new Home("=5", "bees", "bees=", "speed=fast", "honeycolor=1,2", "lastupdatecheck=-5", "fit=x")) {
                BeeSettings s = BeeSettings.Load(), defaults = new BeeSettings();
                Assert.Equal(new[] { defaults.BeeCount, defaults.SpeedLevel, defaults.BackgroundFit }, new[] { s.BeeCount, s.SpeedLevel, s.BackgroundFit });
                Assert.Equal(defaults.HoneyColor.ToArgb(), s.HoneyColor.ToArgb());
                Assert.Equal(0, s.LastUpdateCheckUtcTicks);
            }
        }

        [Fact]
        public void Settings_booleans_are_off_only_for_0_false_and_off() {
            // FALSE in capitals must still turn the option off, so the comparison ignores case. An
            // empty value must not turn it off.
            using (new Home("killonhover=FALSE", "exitonmousemove=", "autoupdate=0")) {
                BeeSettings s = BeeSettings.Load();
                Assert.Equal(new[] { false, true, false }, new[] { s.KillOnHover, s.ExitOnMouseMove, s.AutoCheckUpdates });
            }
        }

        [Fact]
        public void Library_removes_only_files_inside_it() {
            using (Home home = new Home()) {
                string outside = home.Image("outside.png", Color.Red);
                // This sibling folder shares the library path as a prefix, so a plain
                // string-prefix check would wrongly accept it. The file does not exist, yet
                // removal must still throw.
                string sibling = Path.Combine(UserPresetImages.PresetFolder + "2", "x.png");
                // The '..' segment resolves to the settings file beside the library, and that file
                // must survive.
                string escaping = Path.Combine(UserPresetImages.PresetFolder, "..", "settings.ini");
                File.WriteAllText(BeeSettings.SettingsFile, "bees=5");
                foreach (string path in new[] { outside, sibling, escaping }) {
                    Assert.Throws<InvalidOperationException>(() => UserPresetImages.RemoveImage(path));
                }
                Assert.True(File.Exists(outside) && File.Exists(BeeSettings.SettingsFile));
            }
        }

        [Fact]
        public void Legacy_bundled_presets_are_removed_once_and_other_files_kept() {
            using (new Home()) {
                string old = Path.Combine(BeeSettings.SettingsFolder, "Preset Images");
                Directory.CreateDirectory(old);
                string legacy = Path.Combine(old, "wildflower-rainbow.jpg"), mine = Path.Combine(old, "mine.jpg");
                File.WriteAllText(legacy, "x");
                File.WriteAllText(mine, "x");
                // The first call deletes the file named after a bundled preset, keeps the user's
                // own image and creates the new library folder.
                UserPresetImages.MigrateLegacyBundledPresets();
                Assert.False(File.Exists(legacy));
                Assert.True(File.Exists(mine));
                Assert.True(Directory.Exists(UserPresetImages.PresetFolder));
                File.WriteAllText(legacy, "x");
                // The second call must leave a recreated legacy file alone, so the cleanup happens
                // only once per home.
                UserPresetImages.MigrateLegacyBundledPresets();
                Assert.True(File.Exists(legacy));
            }
        }

        [Theory]
        [InlineData("0.15.0", true)]
        [InlineData("0.14.0", false)]
        [InlineData("0.14.0.0", false)]
        [InlineData("junk", false)]
        public void Only_a_higher_version_is_newer(string version, bool newer) {
            Assert.Equal(newer, BeeUpdateService.IsNewer(version));
        }

        [Fact]
        public void Installer_download_refuses_a_small_or_stale_payload() {
            Programs.Vendor("0.15.0");
            try {
                BeeUpdateManifest small = new BeeUpdateManifest { Version = "0.15.0", DownloadUrl = "https://vendor.example/uploads/logo.png" };
                // The download URL points at a small image, which must be rejected as not an
                // installer.
                Assert.Contains("not a valid installer", Assert.Throws<InvalidDataException>(() => BeeUpdateService.DownloadInstaller(small)).Message);
                BeeUpdateManifest stale = BeeUpdateService.FetchManifest();
                stale.Version = "0.16.0";
                // The manifest claims 0.16.0 while the source serves 0.15.0. The mismatch must be
                // refused, and no setup file for 0.16.0 may be left in the temp update folder.
                Assert.Contains("serving version 0.15.0", Assert.Throws<InvalidDataException>(() => BeeUpdateService.DownloadInstaller(stale)).Message);
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BelleMex Development", "Bee Flight Updates", "BelleMex-Bee-Flight-Setup-0.16.0.exe")));
            } finally {
                Programs.Vendor(null);
            }
        }

        [Theory]
        [InlineData("0.14.0", "BelleMex Bee Flight is up to date. Installed version: 0.14.0 | Release source version: 0.14.0")]
        [InlineData(null, "Could not check for updates.")]
        public void Manual_update_check_says_up_to_date_or_could_not_check(string version, string status) {
            if (version != null) Programs.Vendor(version);
            try {
                // Automatic checks are turned off so that only the button's check runs.
                using (new Home("autoupdate=0"))
                using (Dialogs dialogs = new Dialogs()) {
                    SettingsForm form = new SettingsForm();
                    form.Show();
                    Ui.All(form).OfType<TabControl>().Single().SelectedIndex = 3;
                    Ui.Pump(300);
                    Ui.Button(form, "Check for Updates").PerformClick();
                    Label label = Ui.Get<Label>(form, "_updateStatus");
                    // The pump waits up to 40 s for the check to raise its message. Exactly one
                    // message box must appear.
                    Ui.Pump(40000, () => dialogs.Messages.Count > 0);
                    Assert.StartsWith(status, label.Text);
                    Assert.Single(dialogs.Messages);
                    form.Close();
                }
            } finally {
                Programs.Vendor(null);
            }
        }

        [Fact]
        public void Silent_update_check_runs_at_most_once_a_day() {
            Programs.Vendor("0.15.0");
            try {
                // The last check was 23 hours ago, inside the one-day window, so opening the form
                // must not check even though a newer version is served.
                using (new Home("lastupdatecheck=" + DateTime.UtcNow.AddHours(-23).Ticks))
                using (Dialogs dialogs = new Dialogs()) {
                    SettingsForm form = new SettingsForm();
                    form.Show();
                    Ui.Pump(3000);
                    Assert.Equal("Ready to check for updates.", Ui.Get<Label>(form, "_updateStatus").Text);
                    Assert.Empty(dialogs.Messages);
                    form.Close();
                }
            } finally {
                Programs.Vendor(null);
            }
        }

        [Fact]
        public void Transparent_honey_trail_presents_without_leaking() {
            using (new Home("mode=transparent", "trail=1", "bees=20", "speed=12")) {
                Process saver = Programs.BrisaTra("/s");
                try {
                    // VmRSS is read from the Linux proc status file, in kilobytes.
                    Func<long> rss = () => long.Parse(Regex.Match(File.ReadAllText("/proc/" + saver.Id + "/status"), @"VmRSS:\s+(\d+)").Groups[1].Value);
                    Thread.Sleep(5000);
                    long start = rss();
                    Thread.Sleep(8000);
                    Assert.False(saver.HasExited);
                    // After a 5 s warm-up, resident memory may grow by at most about 60 MB over
                    // the next 8 s, and the saver must still be running.
                    Assert.InRange(rss() - start, -100000, 60000);
                } finally {
                    saver.Kill();
                }
            }
        }
    }
}
