using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrisaTra.Tests {
    /// <summary>One test for each job in shared/JOBS.md, through the classes as Program.Main joins them.</summary>
    public class JobTests {
        static SaverContext Saver() { return new SaverContext(BeeSettings.Load()); }

        [Fact]
        public void Job01_Saver_bees_wait_fly_in_land_and_crawl() {
            using (new Home("bees=7", "speed=12", "mode=background", "killonhover=0")) {
                SaverContext context = Saver();
                try {
                    List<Bee> bees = Ui.Bees(context);
                    Assert.Equal(7, bees.Count);
                    Assert.All(bees, b => Assert.Equal(BeeMotionState.Spawning, b.State));
                    Ui.Pump(5000, () => bees.Any(b => b.State == BeeMotionState.Flying));
                    Assert.Contains(bees, b => b.State == BeeMotionState.Flying);
                    Ui.Pump(10000, () => bees.All(b => b.State == BeeMotionState.Walking));
                    Assert.All(bees, b => Assert.Equal(BeeMotionState.Walking, b.State));
                    double[] before = bees.Select(b => b.X + b.Y).ToArray();
                    Ui.Pump(3000, () => bees.Any(b => b.X + b.Y != before[bees.IndexOf(b)]));
                    Assert.Contains(bees, b => b.X + b.Y != before[bees.IndexOf(b)]);
                    Rectangle screen = Screen.PrimaryScreen.Bounds;
                    // Crawlers are held within one sprite (69x90 scaled) of the screen.
                    Assert.All(bees, b => Assert.True(b.X >= -69 * b.Scale && b.X <= screen.Width + 69 * b.Scale && b.Y >= -90 * b.Scale && b.Y <= screen.Height + 90 * b.Scale));
                } finally {
                    Ui.End(context);
                }
            }
        }

        [Theory]
        [InlineData("key a")]
        [InlineData("click 1")]
        [InlineData("click 4")]
        [InlineData("held")]
        [InlineData("mousemove 90 90")]
        public void Job02_Saver_ends_on_key_click_wheel_held_button_or_pointer_move(string input) {
            using (Home home = new Home("exitonmousemove=" + (input.StartsWith("mousemove") ? 1 : 0), "killonhover=0")) {
                Programs.X("mousemove 30 30");
                // A button pressed before the saver opens reaches no form: only GetAsyncKeyState sees it.
                if (input == "held") Programs.X("mousedown 1");
                Process saver = Programs.BrisaTra("/s");
                try {
                    if (input != "held") {
                        Thread.Sleep(3000);
                        Assert.False(saver.HasExited);
                        Programs.X(input);
                    }
                    Assert.True(saver.WaitForExit(8000));
                    Assert.False(File.Exists(home.ErrorLog));
                } finally {
                    if (input == "held") Programs.X("mouseup 1");
                    if (!saver.HasExited) saver.Kill();
                }
            }
        }

        [Fact]
        public void Job03_Swat_spins_and_drops_the_bee_under_the_pointer_then_it_respawns() {
            using (new Home("bees=3", "killonhover=1", "mode=background")) {
                SaverContext context = Saver();
                try {
                    List<Bee> bees = Ui.Bees(context);
                    Ui.Pump(10000, () => bees.Any(b => b.State == BeeMotionState.Walking && b.HoverGraceClock <= 0));
                    Bee bee = bees.First(b => b.State == BeeMotionState.Walking);
                    bee.Stationary = true;
                    bee.StationaryClock = 10;
                    Cursor.Position = new Point((int)bee.X, (int)bee.Y);
                    Ui.Pump(2000, () => bee.State == BeeMotionState.Falling);
                    Assert.Equal(BeeMotionState.Falling, bee.State);
                    double y = bee.Y;
                    Cursor.Position = new Point(0, 0);
                    Ui.Pump(5000, () => bee.State == BeeMotionState.Dead);
                    Assert.True(bee.Y > y);
                    Ui.Pump(10000, () => bee.State == BeeMotionState.Flying);
                    Assert.Equal(BeeMotionState.Flying, bee.State);
                } finally {
                    Ui.End(context);
                }
            }
        }

        [Fact]
        public void Job04_Background_mode_draws_the_image_behind_the_bees() {
            using (Home home = new Home()) {
                File.WriteAllLines(BeeSettings.SettingsFile, new[] { "mode=background", "fit=2", "background=" + home.Image("red.png", Color.Red) });
                SaverContext context = Saver();
                try {
                    ScreenSaverForm form = Ui.Get<List<ScreenSaverForm>>(context, "_forms")[0];
                    Bitmap background = Ui.Get<Bitmap>(form, "_background");
                    Assert.Equal(form.Size, background.Size);
                    Assert.Equal(Color.Red.ToArgb(), background.GetPixel(background.Width / 2, background.Height / 2).ToArgb());
                    Assert.Equal(Color.Empty, form.TransparencyKey);
                } finally {
                    Ui.End(context);
                }
            }
        }

        [Fact]
        public void Job05_Transparent_mode_keys_the_form_transparent() {
            using (new Home("mode=transparent")) {
                SaverContext context = Saver();
                try {
                    ScreenSaverForm form = Ui.Get<List<ScreenSaverForm>>(context, "_forms")[0];
                    Assert.True(form.AllowTransparency);
                    Assert.Equal(form.BackColor, form.TransparencyKey);
                    Assert.Null(Ui.Get<Bitmap>(form, "_background"));
                } finally {
                    Ui.End(context);
                }
            }
        }

        [Theory]
        [InlineData("background")]
        [InlineData("transparent")]
        public void Job06_Honey_trail_is_left_in_the_chosen_colour(string mode) {
            using (new Home("mode=" + mode, "trail=1", "honeycolor=10,200,30", "honeytransparency=0", "bees=20", "speed=12")) {
                SaverContext context = Saver();
                try {
                    ScreenSaverForm form = Ui.Get<List<ScreenSaverForm>>(context, "_forms")[0];
                    Bitmap trail = Ui.Get<Bitmap>(form, "_trailLayer");
                    Func<Color, bool> honey = c => c.A > 100 && c.G > 150 && c.R < 100 && c.B < 100;
                    // Counting is slow, so the trail is looked at once a second, for at most 30 s.
                    for (int i = 0; i < 30 && Ui.Count(trail, honey) <= 500; i++) Ui.Pump(1000);
                    Assert.True(Ui.Count(trail, honey) > 500);
                    HoneyLayerForm layer = Ui.Get<HoneyLayerForm>(form, "_honeyLayerWindow");
                    if (mode == "background") {
                        Assert.Null(layer);
                    } else {
                        Assert.True(layer.Visible);
                        Assert.NotEqual(DateTime.MinValue, Ui.Get<DateTime>(form, "_lastHoneyLayerPresent"));
                    }
                } finally {
                    Ui.End(context);
                }
            }
        }

        [Fact]
        public void Job07_Image_reveal_uncovers_the_chosen_picture() {
            using (Home home = new Home()) {
                File.WriteAllLines(BeeSettings.SettingsFile, new[] { "mode=background", "trail=2", "trailfit=2", "bees=20", "speed=12", "trailimage=" + home.Image("blue.png", Color.Blue) });
                SaverContext context = Saver();
                try {
                    Bitmap trail = Ui.Get<Bitmap>(Ui.Get<List<ScreenSaverForm>>(context, "_forms")[0], "_trailLayer");
                    Func<Color, bool> revealed = c => c.A > 200 && c.B > 200 && c.R < 50 && c.G < 50;
                    for (int i = 0; i < 30 && Ui.Count(trail, revealed) <= 500; i++) Ui.Pump(1000);
                    Assert.True(Ui.Count(trail, revealed) > 500);
                } finally {
                    Ui.End(context);
                }
            }
        }

        static Size ChildSize(string window) {
            Match m = Regex.Match(Programs.Run("xwininfo", "-children -id " + window), @"\n\s+0x[0-9a-f]+ [^\n]*: \(\)\s+(\d+)x(\d+)\+0\+0");
            return m.Success ? new Size(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : Size.Empty;
        }

        [Fact]
        public void Job08_Preview_runs_inside_the_host_follows_its_size_and_ends_with_it() {
            using (new Home()) {
                Process host = Programs.Start(Path.Combine(Programs.Root, "stubs", "build", "previewhost"), "320x240");
                string window = host.StandardOutput.ReadLine();
                string preview = "BrisaTra.exe /p " + window;
                try {
                    Thread.Sleep(3000);
                    Assert.True(Programs.Running(preview));
                    Assert.Equal(new Size(320, 240), ChildSize(window));
                    using (Bitmap shot = new Bitmap(320, 240)) {
                        using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(0, 0, 0, 0, shot.Size);
                        Assert.True(Ui.Count(shot, c => c.R > 180 && c.G > 120 && c.B < 80) > 50);
                    }
                    Programs.X("windowsize " + window + " 400 300");
                    Thread.Sleep(1500);
                    Assert.Equal(new Size(400, 300), ChildSize(window));
                    Programs.X("key --window " + window + " Escape");
                    Assert.True(host.WaitForExit(3000));
                    Thread.Sleep(2000);
                    Assert.False(Programs.Running(preview));
                } finally {
                    if (!host.HasExited) host.Kill();
                }
            }
        }

        static SettingsForm OpenSettings(int tab = 0) {
            SettingsForm form = new SettingsForm();
            form.Show();
            Ui.All(form).OfType<TabControl>().Single().SelectedIndex = tab;
            Ui.Pump(500);
            return form;
        }

        [Fact]
        public void Job09_Settings_window_shows_values_and_mode_controls_saves_and_cancels() {
            using (new Home("autoupdate=0"))
            using (Dialogs dialogs = new Dialogs()) {
                SettingsForm form = OpenSettings();
                TabControl tabs = Ui.All(form).OfType<TabControl>().Single();
                Assert.Equal(new[] { "General", "Appearance", "Trails & Reveal", "About" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Ui.Get<TrackBar>(form, "_bees").Value = 30;
                Ui.Get<TrackBar>(form, "_speed").Value = 1;
                Ui.Get<TrackBar>(form, "_size").Value = 13;
                Ui.Get<TrackBar>(form, "_trailWidth").Value = 8;
                Ui.Get<TrackBar>(form, "_honeyTransparency").Value = 40;
                Assert.Equal(new[] { "30", "1\r\nUltra slow", "300%", "160 px", "40% transparent" },
                    new[] { "_beesValue", "_speedValue", "_sizeValue", "_trailWidthValue", "_honeyTransparencyValue" }.Select(n => Ui.Get<Label>(form, n).Text));
                tabs.SelectedIndex = 1;
                Assert.False(Ui.Get<GroupBox>(form, "_backgroundGroup").Visible);
                Ui.Get<RadioButton>(form, "_backgroundMode").Checked = true;
                Assert.True(Ui.Get<GroupBox>(form, "_backgroundGroup").Visible);
                tabs.SelectedIndex = 2;
                Ui.Get<ComboBox>(form, "_trailMode").SelectedIndex = 1;
                Assert.True(Ui.Get<GroupBox>(form, "_honeyAppearanceGroup").Visible);
                Assert.False(Ui.Get<GroupBox>(form, "_revealGroup").Visible);
                Ui.Get<ComboBox>(form, "_trailMode").SelectedIndex = 2;
                Assert.True(Ui.Get<GroupBox>(form, "_revealGroup").Visible);
                Ui.Button(form, "Save").PerformClick();
                Assert.Equal(new[] { "Settings saved." }, dialogs.Messages);
                BeeSettings saved = BeeSettings.Load();
                Assert.Equal(new[] { 30, 1, 13, 1, 2 }, new[] { saved.BeeCount, saved.SpeedLevel, saved.SizeLevel, saved.DisplayMode, saved.TrailMode });
                Ui.Button(form, "Cancel").PerformClick();
                Ui.Pump(500);
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void Job10_Saved_image_library_adds_uses_removes_and_names_images() {
            using (Home home = new Home("autoupdate=0", "mode=background"))
            using (Dialogs dialogs = new Dialogs()) {
                string rose = home.Image("Rose.png", Color.Red);
                string notImage = Path.Combine(home.Root, "notes.png");
                File.WriteAllText(notImage, "not an image");
                SettingsForm form = OpenSettings(1);
                TextBox path = Ui.Get<TextBox>(form, "_backgroundPath");
                Label status = Ui.Get<Label>(form, "_backgroundStatus");
                ComboBox saved = Ui.Get<ComboBox>(form, "_backgroundPreset");
                string copy = Path.Combine(UserPresetImages.PresetFolder, "Rose.png");
                dialogs.File = rose;
                Ui.Get<Button>(form, "_addBackgroundPreset").PerformClick();
                Assert.Equal(copy, path.Text);
                Assert.Equal("Saved background: Rose", status.Text);
                Ui.Get<Button>(form, "_addBackgroundPreset").PerformClick();
                dialogs.File = notImage;
                Ui.Get<Button>(form, "_addBackgroundPreset").PerformClick();
                Assert.Single(dialogs.Messages);
                Assert.Equal(new[] { "(choose a saved image)", "Rose", "Rose (2)" }, saved.Items.Cast<object>().Select(i => i.ToString()).OrderBy(n => n, StringComparer.Ordinal));
                Ui.Get<Button>(form, "_clearBackground").PerformClick();
                Assert.Equal("No image selected. Background mode will use black behind the bees.", status.Text);
                saved.SelectedIndex = saved.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("Rose");
                Ui.Get<Button>(form, "_useBackgroundPreset").PerformClick();
                Assert.Equal(copy, path.Text);
                Ui.Get<Button>(form, "_removeBackgroundPreset").PerformClick();
                Assert.False(File.Exists(copy));
                Assert.True(File.Exists(rose));
                Assert.Equal("", path.Text);
                Assert.Equal(new[] { "(choose a saved image)", "Rose (2)" }, saved.Items.Cast<object>().Select(i => i.ToString()));
                dialogs.File = rose;
                Ui.Get<Button>(form, "_browseBackground").PerformClick();
                Assert.Equal(rose, path.Text);
                Assert.Equal("Selected image: Rose.png", status.Text);
                File.Delete(rose);
                path.Text = rose + " ";
                Assert.Equal("The selected image cannot be found. Choose another image or clear the path.", status.Text);
                form.Close();
            }
        }

        [Fact]
        public void Job11_Honey_colour_updates_swatch_hex_and_suggested_transparency() {
            using (new Home("autoupdate=0", "trail=1"))
            using (Dialogs dialogs = new Dialogs()) {
                SettingsForm form = OpenSettings(2);
                dialogs.Color = Color.FromArgb(20, 40, 200);
                Ui.Get<Button>(form, "_honeyColorButton").PerformClick();
                Assert.Equal(dialogs.Color.ToArgb(), Ui.Get<Panel>(form, "_honeyColorSwatch").BackColor.ToArgb());
                Assert.Equal("#1428C8", Ui.Get<Label>(form, "_honeyColorValue").Text);
                Assert.Equal(26, Ui.Get<TrackBar>(form, "_honeyTransparency").Value);
                form.Close();
            }
        }

        [Fact]
        public void Job12_Preview_button_saves_and_starts_the_saver_with_test() {
            using (new Home("autoupdate=0", "bees=44")) {
                Process settings = Programs.BrisaTra("/c");
                try {
                    Thread.Sleep(4000);
                    string window = Programs.X("search --name \"BelleMex Bee Flight - Settings\"").Trim();
                    Match at = Regex.Match(Programs.X("getwindowgeometry " + window), @"Position: (\d+),(\d+)");
                    File.Delete(BeeSettings.SettingsFile);
                    Programs.X(string.Format("mousemove {0} {1} click 1", int.Parse(at.Groups[1].Value) + 880, int.Parse(at.Groups[2].Value) + 758));
                    Thread.Sleep(3000);
                    Assert.True(Programs.Running("BrisaTra.exe /test"));
                    Assert.Equal(44, BeeSettings.Load().BeeCount);
                } finally {
                    Programs.Run("pkill", "-f \"BrisaTra.exe /test\"");
                    settings.Kill();
                }
            }
        }

        [Fact]
        public void Job13_Update_check_offers_downloads_and_starts_the_installer() {
            Programs.Vendor("0.15.0");
            try {
                using (Home home = new Home())
                using (Dialogs dialogs = new Dialogs()) {
                    SettingsForm form = OpenSettings();
                    Ui.Pump(30000, () => form.IsDisposed);
                    Assert.True(form.IsDisposed);
                    Assert.Equal("BelleMex Bee Flight 0.15.0 is available.\r\n\r\nRelease source: permanent download.\r\n\r\nDownload and start the update now?", dialogs.Messages.Single());
                    string installer = Path.Combine(Path.GetTempPath(), "BelleMex Development", "Bee Flight Updates", "BelleMex-Bee-Flight-Setup-0.15.0.exe");
                    Ui.Pump(5000, () => File.Exists(home.Opened));
                    Assert.Equal(installer + "\n", File.ReadAllText(home.Opened));
                    Assert.True(BeeSettings.Load().LastUpdateCheckUtcTicks > 0);
                }
            } finally {
                Programs.Vendor(null);
            }
        }

        [Fact]
        public void Job14_About_logo_is_downloaded_once_and_cached() {
            using (new Home("autoupdate=0")) {
                Programs.Vendor("0.15.0");
                try {
                    SettingsForm form = OpenSettings();
                    PictureBox logo = Ui.Get<PictureBox>(form, "_aboutLogo");
                    Ui.Pump(15000, () => logo.Image != null && logo.Image.Width == 300);
                    Assert.Equal(new Size(300, 120), logo.Image.Size);
                    Assert.True(File.Exists(Path.Combine(BeeSettings.SettingsFolder, "BelleMexDevelopment-logo.png")));
                    form.Close();
                } finally {
                    Programs.Vendor(null);
                }
                SettingsForm again = OpenSettings();
                Assert.Equal(new Size(300, 120), Ui.Get<PictureBox>(again, "_aboutLogo").Image.Size);
                again.Close();
            }
        }

        [Fact]
        public void Job15_Settings_file_round_trips_and_clamps() {
            using (new Home("bees=200", "speed=0", "killonhover=off", "mode=Background", "honeycolor=300,-4,9", "lastupdatecheck=42", "size=big")) {
                BeeSettings s = BeeSettings.Load();
                Assert.Equal(new[] { 60, 1, 5, 1 }, new[] { s.BeeCount, s.SpeedLevel, s.SizeLevel, s.DisplayMode });
                Assert.False(s.KillOnHover);
                Assert.Equal(Color.FromArgb(255, 0, 9).ToArgb(), s.HoneyColor.ToArgb());
                Assert.Equal(42, s.LastUpdateCheckUtcTicks);
                s.TrailWidthLevel = 99;
                s.Save();
                Assert.Contains("trailwidth=8", File.ReadAllLines(BeeSettings.SettingsFile));
                Assert.Equal(s.HoneyColor.ToArgb(), BeeSettings.Load().HoneyColor.ToArgb());
            }
        }

        [Theory]
        [InlineData("/s")]
        [InlineData("/c")]
        public void Job16_Errors_are_appended_to_the_log(string mode) {
            using (Home home = new Home()) {
                Process run = Programs.BrisaTra(mode, display: false);
                Assert.True(run.WaitForExit(20000));
                Assert.Contains("Exception", File.ReadAllText(home.ErrorLog));
            }
        }
    }
}
