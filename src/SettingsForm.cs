/*
 * Builds a dark-themed Windows Forms settings dialog for the bee screensaver and writes the user's
 * choices back to a BeeSettings object. The constructor loads the settings, lays out four tab
 * pages from them, and wires change events to a family of Update methods that recompute labels,
 * visibility and enabled state. Control values flow back into the same settings object only
 * through ApplyControls, which Save and Preview call before persisting. Two drop-downs mirror one
 * shared saved-image library, and every add or remove rebuilds both through RefreshPresetLists.
 * Update checks, installer downloads and logo fetching run on thread-pool threads and hand their
 * results to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BrisaTra
{
    /// <summary>
    /// Everything is built in code in the constructor, so fields are assigned there in layout
    /// order; the Update methods null-check some fields because they are wired to events before
    /// construction ends.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// One settings instance owned by the form: controls are initialised from it, ApplyControls
        /// writes back into it, and HoneyColorClick writes HoneyColor into it directly because no
        /// control holds the color.
        /// </summary>
        private readonly BeeSettings _settings;
        private TrackBar _bees, _speed, _size;
        private Label _beesValue, _speedValue, _sizeValue;
        private CheckBox _killOnHover;
        private CheckBox _exitOnMouseMove;
        private RadioButton _transparentMode, _backgroundMode;
        private TextBox _backgroundPath;
        private Button _browseBackground;
        private Button _clearBackground;
        private ComboBox _backgroundFit;
        private Label _backgroundStatus;
        private ComboBox _backgroundPreset;
        private Button _useBackgroundPreset;
        private Button _addBackgroundPreset;
        private Button _removeBackgroundPreset;
        private ComboBox _trailMode;
        private TrackBar _trailWidth;
        private Label _trailWidthValue;
        private Button _honeyColorButton;
        private Panel _honeyColorSwatch;
        private Label _honeyColorValue;
        private TrackBar _honeyTransparency;
        private Label _honeyTransparencyValue;
        private GroupBox _honeyAppearanceGroup;
        private GroupBox _backgroundGroup;
        private GroupBox _revealGroup;
        private TextBox _trailImagePath;
        private Button _browseTrailImage;
        private Button _clearTrailImage;
        private ComboBox _trailImageFit;
        private Label _trailStatus;
        private ComboBox _trailPreset;
        private Button _useTrailPreset;
        private Button _addTrailPreset;
        private Button _removeTrailPreset;
        private CheckBox _autoUpdate;
        private Label _updateStatus;
        private Button _checkUpdateButton;
        private PictureBox _aboutLogo;
        private PictureBox _headerArtwork;
        /// <summary>
        /// True while an update check is in flight; it is set in BeginUpdateCheck and cleared
        /// inside the BeginInvoke callback, so it is only touched on the UI thread and needs no
        /// lock.
        /// </summary>
        private bool _checkingUpdates;

        public SettingsForm()
        {
            // Runs before the settings load and before RefreshPresetLists reads the library, so
            // the preset lists are built from the library as it stands after migration.
            UserPresetImages.MigrateLegacyBundledPresets();
            _settings = BeeSettings.Load();
            // Paths to files that no longer exist are blanked in memory only, so the text boxes
            // start empty instead of showing a missing-file status; the settings file is unchanged
            // until Save or Preview.
            if (!string.IsNullOrWhiteSpace(_settings.BackgroundImagePath) && !File.Exists(_settings.BackgroundImagePath))
                _settings.BackgroundImagePath = "";
            if (!string.IsNullOrWhiteSpace(_settings.TrailImagePath) && !File.Exists(_settings.TrailImagePath))
                _settings.TrailImagePath = "";

            // Dpi scaling against a 96 DPI baseline makes the pixel sizes used throughout this
            // form (1040x740 minimum, 1160x800 client) scale up on high-DPI monitors.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = new Font("Segoe UI", 10.25F, FontStyle.Regular, GraphicsUnit.Point);
            Text = "BelleMex Bee Flight - Settings";
            // ExtractAssociatedIcon can throw, and a failure only leaves the default icon; the
            // About logo at a later step is built from whatever Icon holds here.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(1040, 740);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1160, 800);

            // Three rows: an auto-sized header, the tab control filling all remaining height, and
            // an auto-sized button bar at the bottom.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Padding = new Padding(10, 8, 10, 8);
            Controls.Add(root);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Top;
            header.AutoSize = true;
            header.ColumnCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Margin = new Padding(0, 0, 0, 8);

            _headerArtwork = new PictureBox();
            _headerArtwork.Dock = DockStyle.Fill;
            _headerArtwork.SizeMode = PictureBoxSizeMode.Zoom;
            _headerArtwork.Margin = new Padding(0);
            _headerArtwork.MinimumSize = new Size(420, 150);
            _headerArtwork.MaximumSize = new Size(540, 190);
            // LoadHeaderArtwork returns null when no artwork file is found or none can be decoded,
            // and the branch below then builds a text title in its place.
            _headerArtwork.Image = LoadHeaderArtwork();
            Control headerBrand;
            if (_headerArtwork.Image != null)
            {
                headerBrand = _headerArtwork;
            }
            else
            {
                FlowLayoutPanel brandFlow = new FlowLayoutPanel();
                brandFlow.FlowDirection = FlowDirection.TopDown;
                brandFlow.WrapContents = false;
                brandFlow.AutoSize = true;
                brandFlow.Dock = DockStyle.Fill;
                brandFlow.Margin = new Padding(0);
                Label brandTitle = MakeFlowLabel("BelleMex Bee Flight", true, 760);
                // The title font is derived from the system message-box font rather than the
                // form's Segoe UI font, four points larger and bold.
                brandTitle.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size + 4, FontStyle.Bold);
                brandTitle.Margin = new Padding(0, 0, 0, 2);
                brandFlow.Controls.Add(brandTitle);
                Label brandSubtitle = MakeFlowLabel("Interactive Windows screensaver by BelleMex Development", false, 760);
                brandSubtitle.Margin = new Padding(0, 0, 0, 4);
                brandFlow.Controls.Add(brandSubtitle);
                headerBrand = brandFlow;
            }
            header.Controls.Add(headerBrand, 0, 0);

            LinkLabel homeLink = new LinkLabel();
            homeLink.Text = "Bee Flight website";
            homeLink.AutoSize = true;
            homeLink.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            homeLink.Margin = new Padding(16, 14, 0, 0);
            // The anonymous delegate ignores the sender and event arguments; OpenUrl swallows any
            // launch failure, so a click never raises an error.
            homeLink.LinkClicked += delegate { OpenUrl(ProductLinks.ProductWebsite); };
            header.Controls.Add(homeLink, 1, 0);
            root.Controls.Add(header, 0, 0);

            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Margin = new Padding(0);
            root.Controls.Add(tabs, 0, 1);

            TabPage general = new TabPage("General");
            TabPage appearance = new TabPage("Appearance");
            TabPage trails = new TabPage("Trails & Reveal");
            TabPage about = new TabPage("About");
            tabs.TabPages.Add(general);
            tabs.TabPages.Add(appearance);
            tabs.TabPages.Add(trails);
            tabs.TabPages.Add(about);

            TableLayoutPanel generalPage = MakeFlowPage();
            general.Controls.Add(generalPage);
            AddPageItem(generalPage, MakeFlowSectionTitle("Bee behavior"));
            TableLayoutPanel beeGrid = MakeSliderGrid();
            // The TrackBar initializer sets Minimum and Maximum before Value, and TrackBar rejects
            // a Value outside that range, so BeeCount must already be within 3 to 60 here.
            _bees = MakeTrack(3, 60, _settings.BeeCount, 0, 0, 100); _beesValue = MakeFlowValueLabel();
            AddSliderRow(beeGrid, "Number of bees", _bees, _beesValue);
            // Speed levels run from 1 to 12 and UpdateLabels reads SpeedLabels[Value - 1], so
            // SpeedLabels needs at least 12 entries.
            _speed = MakeTrack(1, 12, _settings.SpeedLevel, 0, 0, 100); _speedValue = MakeFlowValueLabel();
            AddSliderRow(beeGrid, "Flight speed", _speed, _speedValue);
            // Size levels run from 1 to 13 and UpdateLabels reads SizePercents[Value - 1], so
            // SizePercents needs at least 13 entries.
            _size = MakeTrack(1, 13, _settings.SizeLevel, 0, 0, 100); _sizeValue = MakeFlowValueLabel();
            AddSliderRow(beeGrid, "Bee size", _size, _sizeValue);
            AddPageItem(generalPage, beeGrid);

            GroupBox interactionGroup = MakeFlowGroup("Mouse interaction");
            FlowLayoutPanel mouseFlow = MakeVerticalFlow();
            _killOnHover = new CheckBox(); _killOnHover.Text = "Spin and drop a bee on cursor touch"; _killOnHover.AutoSize = true; _killOnHover.Checked = _settings.KillOnHover;
            _killOnHover.Margin = new Padding(0, 2, 0, 8);
            mouseFlow.Controls.Add(_killOnHover);
            _exitOnMouseMove = new CheckBox(); _exitOnMouseMove.Text = "Exit screensaver when mouse moves"; _exitOnMouseMove.AutoSize = true; _exitOnMouseMove.Checked = _settings.ExitOnMouseMove;
            _exitOnMouseMove.Margin = new Padding(0, 2, 0, 8);
            mouseFlow.Controls.Add(_exitOnMouseMove);
            // Text only; the precedence it describes is enforced on this form by
            // UpdateMouseControls disabling the hover checkbox.
            Label mouseHint = MakeFlowLabel("When mouse-move exit is on, it overrides hover-to-kill. Mouse clicks and keyboard keys always exit.", false, 720);
            mouseHint.Margin = new Padding(0);
            mouseFlow.Controls.Add(mouseHint);
            interactionGroup.Controls.Add(mouseFlow);
            AddPageItem(generalPage, interactionGroup);

            TableLayoutPanel appearancePage = MakeFlowPage();
            appearance.Controls.Add(appearancePage);
            AddPageItem(appearancePage, MakeFlowSectionTitle("Screen appearance"));
            FlowLayoutPanel displayFlow = MakeVerticalFlow();
            // Both radio buttons sit in the same flow panel, so Windows Forms keeps them mutually
            // exclusive without extra code.
            _transparentMode = new RadioButton(); _transparentMode.Text = "Transparent - keep the live desktop and open windows visible"; _transparentMode.AutoSize = true;
            _transparentMode.Margin = new Padding(0, 0, 0, 8);
            displayFlow.Controls.Add(_transparentMode);
            _backgroundMode = new RadioButton(); _backgroundMode.Text = "Background image - show a selected image behind the bees"; _backgroundMode.AutoSize = true;
            _backgroundMode.Margin = new Padding(0);
            displayFlow.Controls.Add(_backgroundMode);
            AddPageItem(appearancePage, displayFlow);
            AddPageItem(appearancePage, MakeFlowLabel("Background image controls only show when Background image mode is selected.", false, 760));

            // This group's visibility is toggled by UpdateBackgroundControls, so it only appears
            // while Background image mode is checked.
            _backgroundGroup = MakeFlowGroup("Background image");
            TableLayoutPanel bgGrid = MakeSettingsGrid();
            _backgroundPreset = MakeDropDown(); _useBackgroundPreset = MakeButton("Use", 0, 0, 98); _addBackgroundPreset = MakeButton("Add...", 0, 0, 98); _removeBackgroundPreset = MakeButton("Remove", 0, 0, 98);
            AddImageLibraryRow(bgGrid, "Saved image", _backgroundPreset, _useBackgroundPreset, _addBackgroundPreset, _removeBackgroundPreset);
            _backgroundPath = new TextBox(); _backgroundPath.Dock = DockStyle.Fill; _backgroundPath.Text = _settings.BackgroundImagePath ?? "";
            _browseBackground = MakeButton("Choose Image...", 0, 0, 126);
            AddTextButtonRow(bgGrid, "Custom image", _backgroundPath, _browseBackground);
            // Clamping to 0..3 keeps SelectedIndex valid for the four fit labels; for example, a
            // stored value of 7 selects index 3 and a stored -2 selects index 0.
            _backgroundFit = MakeDropDown(); _backgroundFit.Items.AddRange(BeeSettings.FitLabels); _backgroundFit.SelectedIndex = BeeSettings.Clamp(_settings.BackgroundFit, 0, 3);
            _clearBackground = MakeButton("Clear Image", 0, 0, 126);
            AddComboButtonRow(bgGrid, "Image fit", _backgroundFit, _clearBackground);
            _backgroundStatus = MakeFlowLabel("", false, 720);
            AddFullWidthRow(bgGrid, _backgroundStatus);
            _backgroundGroup.Controls.Add(bgGrid);
            AddPageItem(appearancePage, _backgroundGroup);

            TableLayoutPanel trailsPage = MakeFlowPage();
            trails.Controls.Add(trailsPage);
            AddPageItem(trailsPage, MakeFlowSectionTitle("Bee trails and screen coverage"));
            TableLayoutPanel trailGrid = MakeSettingsGrid();
            // Clamped to 0..2 for the three trail labels; UpdateTrailControls and
            // UpdateTrailStatus treat index 0 as off and compare the others with TrailMode
            // constants.
            _trailMode = MakeDropDown(); _trailMode.Items.AddRange(BeeSettings.TrailLabels); _trailMode.SelectedIndex = BeeSettings.Clamp(_settings.TrailMode, 0, 2);
            AddSimpleControlRow(trailGrid, "Trail effect", _trailMode);
            // Unlike the General sliders, the stored width is clamped to 1..8 before it reaches
            // the TrackBar, so an out-of-range value cannot throw here.
            _trailWidth = MakeTrack(1, 8, BeeSettings.Clamp(_settings.TrailWidthLevel, 1, 8), 0, 0, 100); _trailWidthValue = MakeFlowValueLabel();
            AddTrackSettingsRow(trailGrid, "Trail width / coverage", _trailWidth, _trailWidthValue);
            AddPageItem(trailsPage, trailGrid);
            AddPageItem(trailsPage, MakeFlowLabel("Only the controls for the selected trail effect are shown below.", false, 760));

            _honeyAppearanceGroup = MakeFlowGroup("Honey Trail appearance");
            TableLayoutPanel honeyGrid = MakeSettingsGrid();
            // A non-wrapping strip keeps the button, swatch and hex label on one line inside a
            // single grid cell.
            FlowLayoutPanel colorStrip = MakeHorizontalButtons();
            colorStrip.WrapContents = false;
            colorStrip.AutoSize = true;
            colorStrip.Dock = DockStyle.Fill;
            _honeyColorButton = MakeButton("Choose Color", 0, 0, 130);
            // The swatch is a plain Panel whose BackColor shows the honey color; the theming pass
            // later recolors panels, which is why the constructor calls UpdateHoneyColorDisplay
            // again afterwards.
            _honeyColorSwatch = new Panel();
            _honeyColorSwatch.Width = 46;
            _honeyColorSwatch.Height = 28;
            _honeyColorSwatch.Margin = new Padding(8, 1, 8, 0);
            _honeyColorSwatch.BorderStyle = BorderStyle.FixedSingle;
            _honeyColorValue = MakeFlowLabel("", false, 110);
            _honeyColorValue.Margin = new Padding(0, 5, 0, 0);
            colorStrip.Controls.Add(_honeyColorButton);
            colorStrip.Controls.Add(_honeyColorSwatch);
            colorStrip.Controls.Add(_honeyColorValue);
            AddSimpleControlRow(honeyGrid, "Honey color", colorStrip);
            // Transparency is a percentage capped at 90, matching the 0..90 range HoneyColorClick
            // clamps its suggestion to; ticks every 10 give ten marks.
            _honeyTransparency = MakeTrack(0, 90, BeeSettings.Clamp(_settings.HoneyTransparency, 0, 90), 0, 0, 100);
            _honeyTransparency.TickFrequency = 10;
            _honeyTransparencyValue = MakeFlowValueLabel();
            AddTrackSettingsRow(honeyGrid, "Transparency", _honeyTransparency, _honeyTransparencyValue);
            AddFullWidthRow(honeyGrid, MakeFlowLabel("Choose any honey color. When you select a new color, Bee Flight suggests transparency from its brightness: lighter colors start more transparent and darker colors more solid. You can then adjust Transparency yourself.", false, 760));
            _honeyAppearanceGroup.Controls.Add(honeyGrid);
            AddPageItem(trailsPage, _honeyAppearanceGroup);

            // Shown only while the trail mode is Image Reveal, via UpdateTrailControls.
            _revealGroup = MakeFlowGroup("Image Reveal image");
            TableLayoutPanel trailImageGrid = MakeSettingsGrid();
            _trailPreset = MakeDropDown(); _useTrailPreset = MakeButton("Use", 0, 0, 98); _addTrailPreset = MakeButton("Add...", 0, 0, 98); _removeTrailPreset = MakeButton("Remove", 0, 0, 98);
            AddImageLibraryRow(trailImageGrid, "Saved image", _trailPreset, _useTrailPreset, _addTrailPreset, _removeTrailPreset);
            _trailImagePath = new TextBox(); _trailImagePath.Dock = DockStyle.Fill; _trailImagePath.Text = _settings.TrailImagePath ?? "";
            _browseTrailImage = MakeButton("Choose Image...", 0, 0, 126);
            AddTextButtonRow(trailImageGrid, "Custom image", _trailImagePath, _browseTrailImage);
            _trailImageFit = MakeDropDown(); _trailImageFit.Items.AddRange(BeeSettings.FitLabels); _trailImageFit.SelectedIndex = BeeSettings.Clamp(_settings.TrailImageFit, 0, 3);
            _clearTrailImage = MakeButton("Clear Image", 0, 0, 126);
            AddComboButtonRow(trailImageGrid, "Image fit", _trailImageFit, _clearTrailImage);
            _trailStatus = MakeFlowLabel("", false, 720);
            AddFullWidthRow(trailImageGrid, _trailStatus);
            _revealGroup.Controls.Add(trailImageGrid);
            AddPageItem(trailsPage, _revealGroup);

            TableLayoutPanel aboutPage = MakeFlowPage();
            about.Controls.Add(aboutPage);
            AddPageItem(aboutPage, MakeFlowSectionTitle("About BelleMex Bee Flight"));
            TableLayoutPanel aboutHeader = new TableLayoutPanel();
            aboutHeader.Dock = DockStyle.Top;
            aboutHeader.AutoSize = true;
            aboutHeader.ColumnCount = 2;
            aboutHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));
            aboutHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
            _aboutLogo = new PictureBox(); _aboutLogo.Dock = DockStyle.Fill; _aboutLogo.MinimumSize = new Size(300, 120); _aboutLogo.SizeMode = PictureBoxSizeMode.Zoom;
            _aboutLogo.Margin = new Padding(0, 4, 24, 10);
            // The application icon serves as a placeholder logo; LoadCompanyLogo may replace it
            // once the form is shown.
            try { if (Icon != null) _aboutLogo.Image = Icon.ToBitmap(); } catch { }
            aboutHeader.Controls.Add(_aboutLogo, 0, 0);
            FlowLayoutPanel aboutText = MakeVerticalFlow();
            Label aboutTitle = MakeFlowLabel("BelleMex Bee Flight", true, 400);
            aboutTitle.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size + 3, FontStyle.Bold);
            aboutText.Controls.Add(aboutTitle);
            aboutText.Controls.Add(MakeFlowLabel("Version " + ProductLinks.CurrentVersion, false, 400));
            aboutText.Controls.Add(MakeFlowLabel("Created and published by BelleMex Development", false, 400));
            aboutHeader.Controls.Add(aboutText, 1, 0);
            AddPageItem(aboutPage, aboutHeader);
            AddPageItem(aboutPage, MakeFlowLabel("Interactive bee screensaver for Windows 10 and Windows 11.", false, 760));
            LinkLabel companyLink = new LinkLabel();
            companyLink.Text = "vendor.example";
            companyLink.AutoSize = true;
            companyLink.LinkClicked += delegate { OpenUrl(ProductLinks.CompanyWebsite); };
            AddPageItem(aboutPage, companyLink);
            LinkLabel productLink = new LinkLabel();
            productLink.Text = "BelleMex Bee Flight product page";
            productLink.AutoSize = true;
            productLink.LinkClicked += delegate { OpenUrl(ProductLinks.ProductWebsite); };
            AddPageItem(aboutPage, productLink);

            GroupBox updateGroup = MakeFlowGroup("Program updates");
            // Single-column table so each update row spans the full group width and stacks in the
            // order AddFlowRow adds them.
            TableLayoutPanel updateFlow = new TableLayoutPanel();
            updateFlow.Dock = DockStyle.Top;
            updateFlow.AutoSize = true;
            updateFlow.ColumnCount = 1;
            updateFlow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            TableLayoutPanel versionStrip = new TableLayoutPanel();
            versionStrip.Dock = DockStyle.Top;
            versionStrip.AutoSize = true;
            versionStrip.ColumnCount = 2;
            versionStrip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            versionStrip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            versionStrip.Controls.Add(MakeFlowLabel("Installed version", false, 180), 0, 0);
            Label installedVersion = MakeFlowLabel(ProductLinks.CurrentVersion, true, 180);
            installedVersion.Margin = new Padding(14, 0, 0, 0);
            versionStrip.Controls.Add(installedVersion, 1, 0);
            AddFlowRow(updateFlow, versionStrip);
            // Controls whether the Shown handler starts a silent check; SaveUpdateCheckTime also
            // persists this box's state after any check.
            _autoUpdate = new CheckBox(); _autoUpdate.Text = "Automatically check for updates when Settings opens"; _autoUpdate.AutoSize = true; _autoUpdate.Checked = _settings.AutoCheckUpdates;
            AddFlowRow(updateFlow, _autoUpdate);
            AddFlowRow(updateFlow, MakeFlowLabel("Bee Flight only offers a download when a newer version exists.", false, 760));
            FlowLayoutPanel updateActions = MakeHorizontalButtons();
            _checkUpdateButton = MakeButton("Check for Updates", 0, 0, 170);
            Button websiteButton = MakeButton("Bee Flight Website", 0, 0, 170);
            updateActions.Controls.Add(_checkUpdateButton);
            updateActions.Controls.Add(websiteButton);
            AddFlowRow(updateFlow, updateActions);
            _updateStatus = MakeFlowLabel("Ready to check for updates.", false, 700);
            AddFlowRow(updateFlow, _updateStatus);
            updateGroup.Controls.Add(updateFlow);
            AddPageItem(aboutPage, updateGroup);
            // false means not silent: the user gets a message box for errors and for the
            // up-to-date result as well as for an available update.
            _checkUpdateButton.Click += delegate { BeginUpdateCheck(false); };
            websiteButton.Click += delegate { OpenUrl(ProductLinks.ProductWebsite); };
            AddPageItem(aboutPage, MakeFlowLabel("© 2026 BelleMex Development. All rights reserved.", false, 760));

            // With RightToLeft flow the first control added sits at the far right, so the bar
            // reads Preview, Save, Cancel from left to right.
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.AutoSize = true;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            buttons.Padding = new Padding(0, 12, 0, 0);
            buttons.Margin = new Padding(0);
            Button cancel = MakeButton("Cancel", 0, 0, 100);
            Button save = MakeButton("Save", 0, 0, 100);
            Button preview = MakeButton("Preview", 0, 0, 100);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(save);
            buttons.Controls.Add(preview);
            root.Controls.Add(buttons, 0, 2);

            // The tooltips show the full path text, which a narrow text box may cut off, and are
            // refreshed on every text change.
            ToolTip tips = new ToolTip();
            tips.InitialDelay = 300;
            tips.AutoPopDelay = 10000;
            tips.SetToolTip(_backgroundPath, _backgroundPath.Text);
            tips.SetToolTip(_trailImagePath, _trailImagePath.Text);
            _backgroundPath.TextChanged += delegate { tips.SetToolTip(_backgroundPath, _backgroundPath.Text); };
            _trailImagePath.TextChanged += delegate { tips.SetToolTip(_trailImagePath, _trailImagePath.Text); };

            // Any DisplayMode other than 1 is treated as transparent, so an unknown stored value
            // falls back to transparent mode.
            _transparentMode.Checked = _settings.DisplayMode != 1;
            _backgroundMode.Checked = _settings.DisplayMode == 1;
            // Every slider change reformats all value labels through UpdateLabels rather than only
            // the one that moved.
            _bees.ValueChanged += delegate { UpdateLabels(); };
            _speed.ValueChanged += delegate { UpdateLabels(); };
            _size.ValueChanged += delegate { UpdateLabels(); };
            _trailWidth.ValueChanged += delegate { UpdateLabels(); };
            _honeyTransparency.ValueChanged += delegate { UpdateLabels(); };
            _honeyColorButton.Click += HoneyColorClick;
            _exitOnMouseMove.CheckedChanged += delegate { UpdateMouseControls(); };
            _trailMode.SelectedIndexChanged += delegate { UpdateTrailControls(); };
            // A typed trail path only refreshes the status text; enabled and visible states depend
            // on the mode and preset, not on the path.
            _trailImagePath.TextChanged += delegate { UpdateTrailStatus(); };
            // Changing the preset selection re-runs the full control update so the Remove button
            // is enabled only while a real library item is selected.
            _trailPreset.SelectedIndexChanged += delegate { UpdateTrailControls(); };
            _transparentMode.CheckedChanged += delegate { UpdateBackgroundControls(); };
            _backgroundMode.CheckedChanged += delegate { UpdateBackgroundControls(); };
            // Typing or pasting a background path updates the status line on each keystroke,
            // including the found or missing file check.
            _backgroundPath.TextChanged += delegate { UpdateBackgroundStatus(); };
            _backgroundPreset.SelectedIndexChanged += delegate { UpdateBackgroundControls(); };
            _browseBackground.Click += BrowseBackgroundClick;
            _useBackgroundPreset.Click += UseBackgroundPresetClick;
            _addBackgroundPreset.Click += AddBackgroundPresetClick;
            _removeBackgroundPreset.Click += RemoveBackgroundPresetClick;
            // Clearing also returns the preset combo to its placeholder at index 0, which fires
            // SelectedIndexChanged and disables Remove.
            _clearBackground.Click += delegate { _backgroundPath.Text = ""; _backgroundPreset.SelectedIndex = 0; };
            _browseTrailImage.Click += BrowseTrailImageClick;
            _useTrailPreset.Click += UseTrailPresetClick;
            _addTrailPreset.Click += AddTrailPresetClick;
            _removeTrailPreset.Click += RemoveTrailPresetClick;
            _clearTrailImage.Click += delegate { _trailImagePath.Text = ""; _trailPreset.SelectedIndex = 0; };
            preview.Click += PreviewClick;
            save.Click += SaveClick;
            cancel.Click += delegate { Close(); };
            // Must run before UpdateBackgroundControls and UpdateTrailControls, which read the
            // selected presets to decide whether Remove is enabled.
            RefreshPresetLists(_settings.BackgroundImagePath, _settings.TrailImagePath);
            UpdateLabels();
            UpdateHoneyColorDisplay();
            UpdateMouseControls();
            UpdateBackgroundControls();
            UpdateTrailControls();
            // Theming runs after the whole control tree exists because it walks the tree once; the
            // nested swatch Panel gets the panel color, so the following call restores the honey
            // color on it.
            ApplyDarkTheme(this);
            UpdateHoneyColorDisplay();
            // Deferred to Shown so the window handle exists before any background work calls
            // BeginInvoke on this form.
            Shown += delegate
            {
                LoadCompanyLogo();
                // Auto-checks run silently and at most once per 24 hours, as decided by
                // ShouldAutoCheck from the stored last-check time.
                if (_autoUpdate.Checked && ShouldAutoCheck()) BeginUpdateCheck(true);
            };
        }
        /// <summary>
        /// Tries each artwork name in order and returns the first file that both exists and
        /// decodes; later names are only tried when earlier ones are missing or unreadable.
        /// </summary>
        private Image LoadHeaderArtwork()
        {
            string[] artworkNames = new string[] { "BrisaTra-header.png", "bellemex_bee_flight_screensaver.png" };
            foreach (string artworkName in artworkNames)
            {
                string path = FindCompanionFile(artworkName);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                try
                {
                    // Copying into a new Bitmap lets the source image be disposed at once,
                    // releasing the file that Image.FromFile holds open for the image's lifetime.
                    using (Image source = Image.FromFile(path))
                    {
                        return new Bitmap(source);
                    }
                }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Looks in the startup directory and then up to four parent directories, five levels in
        /// all; for example, from a bin/Debug folder it checks Debug, bin, their parent and two
        /// levels above.
        /// </summary>
        private static string FindCompanionFile(string fileName)
        {
            string directory = Application.StartupPath;
            for (int level = 0; level < 5 && !string.IsNullOrWhiteSpace(directory); level++)
            {
                string candidate = Path.Combine(directory, fileName);
                if (File.Exists(candidate)) return candidate;
                DirectoryInfo parent = Directory.GetParent(directory);
                // Reaching a drive root ends the search early with null.
                if (parent == null) break;
                directory = parent.FullName;
            }
            return null;
        }

        private static TableLayoutPanel MakeFlowPage()
        {
            // A single scrolling column whose rows are appended one at a time by AddPageItem, so
            // tall pages scroll instead of clipping.
            return new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 1, RowCount = 0, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }, Padding = new Padding(14, 12, 14, 14) };
        }

        private static void AddPageItem(TableLayoutPanel page, Control control)
        {
            // The post-increment yields the old RowCount as the new row index; on an empty page
            // the first item lands in row 0 and RowCount becomes 1.
            int row = page.RowCount++;
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Dock and Margin are overwritten, so any margin a caller sets on a control before
            // passing it here has no effect.
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(0, 0, 0, 12);
            page.Controls.Add(control, 0, row);
        }

        private static Label MakeFlowLabel(string text, bool bold, int maxWidth)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            // A MaximumSize with zero height lets an auto-sized label wrap at maxWidth and grow
            // downward; the 22-pixel minimum height keeps short labels aligned with input rows.
            label.MaximumSize = new Size(maxWidth, 0);
            label.MinimumSize = new Size(0, 22);
            label.UseCompatibleTextRendering = true;
            label.Margin = new Padding(0, 1, 0, 1);
            // Bold labels use the system message-box font, not the form's font, so their face can
            // differ from regular labels.
            if (bold) label.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            return label;
        }
        private static Label MakeFlowSectionTitle(string text)
        {
            Label label = MakeFlowLabel(text, true, 780);
            label.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size + 4, FontStyle.Bold);
            label.Margin = new Padding(0, 2, 0, 8);
            return label;
        }
        private static Label MakeFlowValueLabel()
        {
            Label label = MakeFlowLabel("", false, 120);
            // The 112-pixel minimum width keeps the value column steady as the text changes, for
            // example between "3" and "60".
            label.MinimumSize = new Size(112, 28);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Anchor = AnchorStyles.Left;
            return label;
        }

        private static FlowLayoutPanel MakeVerticalFlow()
        {
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.FlowDirection = FlowDirection.TopDown;
            // Wrapping is off so a top-down flow grows into one column instead of spilling into a
            // second column.
            flow.WrapContents = false;
            flow.AutoSize = true;
            flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flow.Dock = DockStyle.Top;
            flow.Margin = new Padding(0);
            return flow;
        }

        private static FlowLayoutPanel MakeHorizontalButtons()
        {
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.FlowDirection = FlowDirection.LeftToRight;
            // Wrapping is on so a row of buttons moves onto a new line when the group becomes too
            // narrow.
            flow.WrapContents = true;
            flow.AutoSize = true;
            flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flow.Dock = DockStyle.Top;
            flow.Margin = new Padding(0);
            return flow;
        }
        private static GroupBox MakeFlowGroup(string text)
        {
            // The 16-pixel top padding leaves room for the group caption drawn across the border.
            return new GroupBox { Text = text, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 16, 10, 10) };
        }

        private static TableLayoutPanel MakeSliderGrid()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 0,
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, 150F), new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 110F) }
            };
        }

        private static void AddSliderRow(TableLayoutPanel grid, string text, TrackBar track, Label value)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = MakeFlowLabel(text, false, 165);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 8, 10, 10);
            track.Dock = DockStyle.Fill;
            // A 300x50 minimum keeps the slider and its bottom ticks usable when the window is at
            // its narrowest.
            track.MinimumSize = new Size(300, 50);
            track.Margin = new Padding(0, 0, 10, 8);
            value.Margin = new Padding(0, 6, 0, 8);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(track, 1, row);
            grid.Controls.Add(value, 2, row);
        }

        private static TableLayoutPanel MakeSettingsGrid()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 0,
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, 165F), new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 136F) }
            };
        }

        private static ComboBox MakeDropDown()
        {
            // DropDownList forbids typing, so SelectedIndex is always a list position or -1 and
            // SelectedItem is always one of the added items.
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, MinimumSize = new Size(220, 0) };
        }

        /// <summary>
        /// Stacks the buttons vertically and replaces each button's margin with a 6-pixel bottom
        /// gap.
        /// </summary>
        private static FlowLayoutPanel MakeButtonStrip(params Button[] buttons)
        {
            FlowLayoutPanel strip = new FlowLayoutPanel();
            strip.AutoSize = true;
            strip.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            strip.WrapContents = false;
            strip.FlowDirection = FlowDirection.TopDown;
            strip.Margin = new Padding(8, 0, 0, 0);
            foreach (Button button in buttons)
            {
                button.Margin = new Padding(0, 0, 0, 6);
                strip.Controls.Add(button);
            }
            return strip;
        }

        private static void AddImageLibraryRow(TableLayoutPanel grid, string labelText, ComboBox combo, Button useButton, Button addButton, Button removeButton)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = MakeFlowLabel(labelText, false, 160);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 6, 10, 8);
            combo.Margin = new Padding(0, 2, 0, 8);
            FlowLayoutPanel buttons = MakeButtonStrip(useButton, addButton, removeButton);
            // Overrides the left-only margin MakeButtonStrip gave the strip, adding a bottom gap
            // to match the other rows.
            buttons.Margin = new Padding(8, 0, 0, 8);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(combo, 1, row);
            grid.Controls.Add(buttons, 2, row);
        }

        private static void AddTextButtonRow(TableLayoutPanel grid, string labelText, TextBox box, Button button)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = MakeFlowLabel(labelText, false, 160);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 6, 10, 8);
            box.Margin = new Padding(0, 2, 0, 8);
            button.Margin = new Padding(8, 0, 0, 8);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(box, 1, row);
            grid.Controls.Add(button, 2, row);
        }

        private static void AddComboButtonRow(TableLayoutPanel grid, string labelText, ComboBox combo, Button button)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = MakeFlowLabel(labelText, false, 160);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 6, 10, 8);
            combo.Margin = new Padding(0, 2, 0, 8);
            button.Margin = new Padding(8, 0, 0, 8);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(combo, 1, row);
            grid.Controls.Add(button, 2, row);
        }

        private static void AddSimpleControlRow(TableLayoutPanel grid, string labelText, Control control)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = MakeFlowLabel(labelText, false, 160);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 7, 10, 12);
            control.Margin = new Padding(0, 2, 0, 8);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(control, 1, row);
            // Spanning columns 1 and 2 gives controls without a button, such as the trail combo
            // and color strip, the full remaining width.
            grid.SetColumnSpan(control, 2);
        }

        private static void AddTrackSettingsRow(TableLayoutPanel grid, string labelText, TrackBar track, Label value)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = MakeFlowLabel(labelText, false, 160);
            label.Anchor = AnchorStyles.Left;
            label.Margin = new Padding(0, 5, 10, 8);
            track.Dock = DockStyle.Fill;
            track.MinimumSize = new Size(300, 50);
            track.Margin = new Padding(0, 0, 10, 8);
            value.Margin = new Padding(4, 6, 0, 8);
            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(track, 1, row);
            grid.Controls.Add(value, 2, row);
        }

        private static void AddFullWidthRow(TableLayoutPanel grid, Control control)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(0, 8, 0, 0);
            grid.Controls.Add(control, 0, row);
            // Spans all three columns, used for status and hint labels that should run under the
            // whole grid.
            grid.SetColumnSpan(control, 3);
        }

        private static void AddFlowRow(TableLayoutPanel grid, Control control)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(0, 0, 0, 8);
            grid.Controls.Add(control, 0, row);
        }
        /// <summary>
        /// Fixed-position counterpart of MakeFlowSectionTitle; AutoSize is turned off after
        /// MakeLabel sizes it, so the computed height of at least 48 is kept.
        /// </summary>
        private static Label MakeSectionTitle(string text, int x, int y, int w)
        {
            Label l = MakeLabel(text, x, y, w, 48, true); l.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size + 1.5f, FontStyle.Bold); l.AutoSize = false; return l; }
        private static LinkLabel MakeLink(string text, int x, int y, int w, int h)
        { return new LinkLabel { Text = text, Left = x, Top = y, Width = w, Height = h, AutoEllipsis = true }; }
        /// <summary>
        /// Sizes a fixed-position label to fit its wrapped text: the preferred height at width w
        /// plus 8, but never below h; for example, h 48 with a 20-pixel text height gives max(48,
        /// 28) = 48.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int w, int h, bool bold)
        {
            Label l = new Label();
            l.Text = text; l.Left = x; l.Top = y; l.Width = w;
            if (bold) l.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            l.UseCompatibleTextRendering = true; l.AutoEllipsis = false;
            Size preferred = l.GetPreferredSize(new Size(w, 0));
            int need = preferred.Height + 8;
            l.Height = Math.Max(h, need);
            return l;
        }
        private static Label MakeValueLabel(int x, int y) { return new Label { Left = x, Top = y, Width = 90, Height = 40, TextAlign = ContentAlignment.TopLeft }; }
        private static TrackBar MakeTrack(int min, int max, int value, int x, int y, int w) { return new TrackBar { Minimum = min, Maximum = max, Value = value, Left = x, Top = y, Width = w, TickStyle = TickStyle.BottomRight }; }
        /// <summary>
        /// The width is at least w, widened when the text plus two spaces plus 18 pixels of padding
        /// needs more; for example, text measuring 160 with w 100 gives 178.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int w)
        {
            Button b = new Button();
            b.Text = text; b.Left = x; b.Top = y;
            Size measured = TextRenderer.MeasureText(text + "  ", SystemFonts.MessageBoxFont);
            b.Width = Math.Max(w, measured.Width + 18);
            // Height is fixed at 32 and AutoSize stays off, so all buttons share one height
            // regardless of font.
            b.Height = 32; b.AutoSize = false;
            return b;
        }

        private static readonly Color ThemeBack = Color.FromArgb(22, 24, 28);
        private static readonly Color ThemePanel = Color.FromArgb(31, 35, 41);
        private static readonly Color ThemeInput = Color.FromArgb(44, 49, 56);
        private static readonly Color ThemeText = Color.FromArgb(242, 244, 247);
        private static readonly Color ThemeMuted = Color.FromArgb(208, 214, 222);
        private static readonly Color ThemeAccent = Color.FromArgb(244, 188, 54);
        /// <summary>
        /// Colors the root and its direct children by control type, then hands each child to
        /// ApplyDarkThemeChildrenOnly for everything deeper.
        /// </summary>
        private static void ApplyDarkTheme(Control root)
        {
            if (root == null) return;
            root.BackColor = ThemeBack; root.ForeColor = ThemeText;
            foreach (Control child in root.Controls)
            {
                // TabPage, FlowLayoutPanel and TableLayoutPanel all derive from Panel, so this
                // first test catches every container before the later branches.
                if (child is TabPage || child is GroupBox || child is Panel || child is FlowLayoutPanel || child is TableLayoutPanel)
                {
                    child.BackColor = ThemePanel; child.ForeColor = ThemeText;
                }
                else if (child is TextBox)
                {
                    child.BackColor = ThemeInput; child.ForeColor = ThemeText;
                }
                else if (child is ComboBox)
                {
                    child.BackColor = ThemeInput; child.ForeColor = ThemeText;
                }
                else if (child is Button)
                {
                    Button b = (Button)child; b.BackColor = Color.FromArgb(48, 52, 59); b.ForeColor = ThemeText; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(78, 84, 94);
                }
                else if (child is LinkLabel)
                {
                    LinkLabel ll = (LinkLabel)child; ll.LinkColor = ThemeAccent; ll.ActiveLinkColor = Color.White; ll.VisitedLinkColor = ThemeAccent; ll.BackColor = Color.Transparent;
                }
                else if (child is Label || child is RadioButton || child is CheckBox)
                {
                    child.BackColor = Color.Transparent; child.ForeColor = ThemeText;
                }
                else if (child is TrackBar)
                {
                    child.BackColor = ThemePanel; child.ForeColor = ThemeText;
                }
                ApplyDarkThemeChildrenOnly(child);
            }
        }
        /// <summary>
        /// Deeper levels use the same rules except that any unmatched control, including panels,
        /// group boxes, track bars and picture boxes, falls into the final branch and gets the
        /// panel color.
        /// </summary>
        private static void ApplyDarkThemeChildrenOnly(Control root)
        {
            // Leaf controls return at once, which ends the recursion.
            if (root == null || root.Controls.Count == 0) return;
            foreach (Control child in root.Controls)
            {
                if (child is TextBox)
                {
                    child.BackColor = ThemeInput; child.ForeColor = ThemeText;
                }
                else if (child is ComboBox)
                {
                    child.BackColor = ThemeInput; child.ForeColor = ThemeText;
                }
                else if (child is Button)
                {
                    Button b = (Button)child; b.BackColor = Color.FromArgb(48, 52, 59); b.ForeColor = ThemeText; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(78, 84, 94);
                }
                else if (child is LinkLabel)
                {
                    LinkLabel ll = (LinkLabel)child; ll.LinkColor = ThemeAccent; ll.ActiveLinkColor = Color.White; ll.VisitedLinkColor = ThemeAccent; ll.BackColor = Color.Transparent;
                }
                else if (child is Label || child is RadioButton || child is CheckBox)
                {
                    child.BackColor = Color.Transparent; child.ForeColor = ThemeText;
                }
                else
                {
                    child.BackColor = ThemePanel; child.ForeColor = ThemeText;
                }
                ApplyDarkThemeChildrenOnly(child);
            }
        }

        /// <summary>
        /// Item 0 of each preset combo is a placeholder string, so the as-cast yields null for it
        /// and for no selection; callers use null to mean no library item.
        /// </summary>
        private static UserPresetImageInfo SelectedPreset(ComboBox box)
        {
            return box == null ? null : box.SelectedItem as UserPresetImageInfo;
        }
        /// <summary>
        /// Searches from index 1 to skip the placeholder and compares paths case-insensitively; an
        /// empty path or no match returns 0, so the combo falls back to the placeholder.
        /// </summary>
        private static int SelectionForPath(ComboBox box, string path)
        {
            if (box == null || string.IsNullOrWhiteSpace(path)) return 0;
            for (int i = 1; i < box.Items.Count; i++)
            {
                UserPresetImageInfo item = box.Items[i] as UserPresetImageInfo;
                if (item != null && string.Equals(path, item.Path, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return 0;
        }
        private static string SavedNameForPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // The folder is normalised to end in exactly one separator so the prefix test cannot
            // match a sibling; for example, a folder named Presets would otherwise also match
            // Presets2.
            string folder = Path.GetFullPath(UserPresetImages.PresetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full;
            // GetFullPath throws on malformed paths, and such a path is treated as not being in
            // the library.
            try { full = Path.GetFullPath(path); }
            catch { return null; }
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return null;
            // Returns the bare file name without extension, used in the status lines as the saved
            // image's name.
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Rebuilds both preset combos from the library, each starting with the placeholder, then
        /// reselects the entries whose paths match the two given selections.
        /// </summary>
        private void RefreshPresetLists(string backgroundSelection, string trailSelection)
        {
            List<UserPresetImageInfo> presets = UserPresetImages.GetItems();
            // BeginUpdate suppresses redrawing while items are replaced, and the finally block
            // guarantees EndUpdate even if building the lists throws.
            _backgroundPreset.BeginUpdate();
            _trailPreset.BeginUpdate();
            try
            {
                _backgroundPreset.Items.Clear();
                _trailPreset.Items.Clear();
                _backgroundPreset.Items.Add("(choose a saved image)");
                _trailPreset.Items.Add("(choose a saved image)");
                for (int i = 0; i < presets.Count; i++)
                {
                    _backgroundPreset.Items.Add(presets[i]);
                    // The trail combo gets its own UserPresetImageInfo objects built from each
                    // path rather than the instances placed in the background combo.
                    _trailPreset.Items.Add(new UserPresetImageInfo(presets[i].Path));
                }
                _backgroundPreset.SelectedIndex = SelectionForPath(_backgroundPreset, backgroundSelection);
                _trailPreset.SelectedIndex = SelectionForPath(_trailPreset, trailSelection);
            }
            finally
            {
                _backgroundPreset.EndUpdate();
                _trailPreset.EndUpdate();
            }
        }

        /// <summary>
        /// Asks for an image file, passes it to UserPresetImages.AddImage and returns the string
        /// AddImage gives back; a cancelled dialog or a thrown error returns null after showing the
        /// message.
        /// </summary>
        private string AddImageToLibrary()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Add an image to the Bee Flight saved-image library";
                dialog.Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PNG files|*.png|JPEG files|*.jpg;*.jpeg|Bitmap files|*.bmp|GIF files|*.gif|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                try
                {
                    string saved = UserPresetImages.AddImage(dialog.FileName);
                    // Refreshes with the current text-box paths so both lists include the new
                    // item; the calling handler then refreshes again to select the new item in its
                    // own combo.
                    RefreshPresetLists(_backgroundPath.Text.Trim(), _trailImagePath.Text.Trim());
                    return saved;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Could not add image", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// With the placeholder selected SelectedPreset is null and the text box is left as it was.
        /// </summary>
        private void UseBackgroundPresetClick(object sender, EventArgs e)
        {
            UserPresetImageInfo preset = SelectedPreset(_backgroundPreset);
            if (preset != null) _backgroundPath.Text = preset.Path;
        }
        private void UseTrailPresetClick(object sender, EventArgs e)
        {
            UserPresetImageInfo preset = SelectedPreset(_trailPreset);
            if (preset != null) _trailImagePath.Text = preset.Path;
        }
        /// <summary>
        /// On success the new library path becomes the background path and is selected in the
        /// background combo, while the trail combo keeps its current selection.
        /// </summary>
        private void AddBackgroundPresetClick(object sender, EventArgs e)
        {
            string added = AddImageToLibrary();
            if (!string.IsNullOrWhiteSpace(added))
            {
                _backgroundPath.Text = added;
                RefreshPresetLists(added, _trailImagePath.Text.Trim());
            }
        }
        private void AddTrailPresetClick(object sender, EventArgs e)
        {
            string added = AddImageToLibrary();
            if (!string.IsNullOrWhiteSpace(added))
            {
                _trailImagePath.Text = added;
                RefreshPresetLists(_backgroundPath.Text.Trim(), added);
            }
        }
        private void RemoveBackgroundPresetClick(object sender, EventArgs e) { RemoveSelectedPreset(_backgroundPreset); }
        private void RemoveTrailPresetClick(object sender, EventArgs e) { RemoveSelectedPreset(_trailPreset); }
        /// <summary>
        /// Asks for confirmation, removes the library entry, blanks whichever path boxes pointed at
        /// it, then rebuilds both lists.
        /// </summary>
        private void RemoveSelectedPreset(ComboBox source)
        {
            UserPresetImageInfo preset = SelectedPreset(source);
            if (preset == null) return;
            DialogResult answer = MessageBox.Show(this,
                "Remove \"" + preset.Name + "\" from your Bee Flight saved-image library?\r\n\r\nThis deletes the saved Bee Flight copy. It does not delete the original image you added.",
                "Remove saved image", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
            try
            {
                string path = preset.Path;
                UserPresetImages.RemoveImage(path);
                // Both boxes are checked whichever combo started the removal, using the same
                // trimmed, case-insensitive comparison as SelectionForPath.
                if (string.Equals(_backgroundPath.Text.Trim(), path, StringComparison.OrdinalIgnoreCase)) _backgroundPath.Text = "";
                if (string.Equals(_trailImagePath.Text.Trim(), path, StringComparison.OrdinalIgnoreCase)) _trailImagePath.Text = "";
                RefreshPresetLists(_backgroundPath.Text.Trim(), _trailImagePath.Text.Trim());
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not remove image", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Turns the 1-based slider levels into 0-based table indexes; for example, speed level 1
        /// reads SpeedLabels[0] and is shown as the number and that label on two lines.
        /// </summary>
        private void UpdateLabels()
        {
            _beesValue.Text = _bees.Value.ToString();
            _speedValue.Text = _speed.Value + "\r\n" + BeeSettings.SpeedLabels[_speed.Value - 1];
            _sizeValue.Text = BeeSettings.SizePercents[_size.Value - 1] + "%";
            // Trail width level 3 reads TrailWidths[2] and shows it with a px suffix.
            if (_trailWidthValue != null && _trailWidth != null) _trailWidthValue.Text = BeeSettings.TrailWidths[_trailWidth.Value - 1] + " px";
            if (_honeyTransparencyValue != null && _honeyTransparency != null) _honeyTransparencyValue.Text = _honeyTransparency.Value + "% transparent";
        }
        private void UpdateMouseControls()
        {
            if (_killOnHover == null || _exitOnMouseMove == null) return;
            // Only the enabled state changes; the hover checkbox keeps its checked value, and
            // ApplyControls still saves it.
            _killOnHover.Enabled = !_exitOnMouseMove.Checked;
        }

        /// <summary>
        /// Stores the chosen color straight into the settings object and suggests a transparency
        /// from its brightness, then refreshes the swatch and labels.
        /// </summary>
        private void HoneyColorClick(object sender, EventArgs e)
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.FullOpen = true;
                dialog.Color = _settings.HoneyColor;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Rebuilding from R, G and B drops any alpha the dialog returned, so the stored
                // color is always fully opaque.
                _settings.HoneyColor = Color.FromArgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
                // Brightness uses the standard luma weights and ranges from 0 to 1; the suggestion
                // is round(10 + 80 * brightness), so black gives 10, white gives 90 and pure red
                // (0.299) gives 34.
                double brightness = (0.299 * dialog.Color.R + 0.587 * dialog.Color.G + 0.114 * dialog.Color.B) / 255.0;
                int suggested = BeeSettings.Clamp((int)Math.Round(10 + (brightness * 80.0)), 0, 90);
                // Setting Value raises ValueChanged, which already calls UpdateLabels; the
                // explicit call below repeats it.
                if (_honeyTransparency != null) _honeyTransparency.Value = suggested;
                UpdateHoneyColorDisplay();
                UpdateLabels();
            }
        }

        private void UpdateHoneyColorDisplay()
        {
            if (_honeyColorSwatch == null || _honeyColorValue == null) return;
            Color c = _settings.HoneyColor;
            _honeyColorSwatch.BackColor = c;
            // Formats the color as six hex digits; for example, R 255, G 200, B 0 becomes #FFC800.
            _honeyColorValue.Text = string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Shows and enables only the controls for the selected trail mode; the mode is the combo
        /// index compared with TrailMode constants, so label order must line up with those values.
        /// </summary>
        private void UpdateTrailControls()
        {
            bool trails = _trailMode.SelectedIndex > 0;
            bool imageMode = _trailMode.SelectedIndex == TrailMode.ImageReveal;
            _trailWidth.Enabled = trails;
            bool honeyMode = _trailMode.SelectedIndex == TrailMode.Honey;
            if (_honeyAppearanceGroup != null) _honeyAppearanceGroup.Visible = honeyMode;
            if (_honeyColorButton != null) _honeyColorButton.Enabled = honeyMode;
            if (_honeyTransparency != null) _honeyTransparency.Enabled = honeyMode;
            if (_revealGroup != null) _revealGroup.Visible = imageMode;
            _trailPreset.Enabled = imageMode;
            _useTrailPreset.Enabled = imageMode;
            _addTrailPreset.Enabled = imageMode;
            // Remove also needs a real library item selected, not the placeholder.
            _removeTrailPreset.Enabled = imageMode && SelectedPreset(_trailPreset) != null;
            _trailImagePath.Enabled = imageMode;
            _browseTrailImage.Enabled = imageMode;
            _clearTrailImage.Enabled = imageMode;
            _trailImageFit.Enabled = imageMode;
            UpdateTrailStatus();
        }
        private void UpdateTrailStatus()
        {
            // A null combo counts as effect 0, so the status falls to the off message.
            int effect = _trailMode == null ? 0 : _trailMode.SelectedIndex;
            if (effect <= 0)
            {
                _trailStatus.Text = "Off: bees do not leave a persistent trail.";
                return;
            }
            if (effect == TrailMode.Honey)
            {
                _trailStatus.Text = "Honey Trail: bees leave your selected honey color behind their bodies. Color and transparency can be adjusted above; repeated passes naturally build coverage.";
                return;
            }
            // Any effect that is neither off nor honey is treated as Image Reveal and described
            // from the trail image path.
            string path = _trailImagePath.Text.Trim();
            string savedName = SavedNameForPath(path);
            // Checked in order: empty path, an existing file inside the library, an existing file
            // elsewhere, and a path that does not exist.
            if (path.Length == 0)
            {
                _trailStatus.Text = "Image Reveal: choose a saved image, add one to your library, or choose a one-time custom image.";
            }
            else if (File.Exists(path) && !string.IsNullOrWhiteSpace(savedName))
            {
                _trailStatus.Text = "Saved reveal image: " + savedName + " will gradually appear as the bees crawl.";
            }
            else if (File.Exists(path))
            {
                _trailStatus.Text = "Image Reveal: " + Path.GetFileName(path) + " will gradually appear as the bees crawl.";
            }
            else
            {
                _trailStatus.Text = "The reveal image cannot be found. Choose another image or clear the path.";
            }
        }

        /// <summary>
        /// Same pattern as UpdateTrailControls for the background group, driven by the Background
        /// image radio button.
        /// </summary>
        private void UpdateBackgroundControls()
        {
            bool image = _backgroundMode.Checked;
            if (_backgroundGroup != null) _backgroundGroup.Visible = image;
            _backgroundPreset.Enabled = image;
            _useBackgroundPreset.Enabled = image;
            _addBackgroundPreset.Enabled = image;
            // Remove also needs a real library item selected, not the placeholder.
            _removeBackgroundPreset.Enabled = image && SelectedPreset(_backgroundPreset) != null;
            _backgroundPath.Enabled = image;
            _browseBackground.Enabled = image;
            _clearBackground.Enabled = image;
            _backgroundFit.Enabled = image;
            UpdateBackgroundStatus();
        }
        private void UpdateBackgroundStatus()
        {
            // In transparent mode the path is ignored and a fixed message is shown, even if a path
            // is filled in.
            if (!_backgroundMode.Checked)
            {
                _backgroundStatus.Text = "Transparent mode is live: the screensaver does not replace or resize what is already on the monitor.";
                return;
            }
            string path = _backgroundPath.Text.Trim();
            string savedName = SavedNameForPath(path);
            if (path.Length == 0)
            {
                // An empty path in background mode is reported as a black background behind the
                // bees.
                _backgroundStatus.Text = "No image selected. Background mode will use black behind the bees.";
            }
            else if (File.Exists(path) && !string.IsNullOrWhiteSpace(savedName))
            {
                _backgroundStatus.Text = "Saved background: " + savedName;
            }
            else if (File.Exists(path))
            {
                _backgroundStatus.Text = "Selected image: " + Path.GetFileName(path);
            }
            else
            {
                _backgroundStatus.Text = "The selected image cannot be found. Choose another image or clear the path.";
            }
        }

        /// <summary>
        /// Opens the picker in the folder of the current path when that folder exists; a picked
        /// file replaces the path and resets the preset combo to its placeholder.
        /// </summary>
        private void BrowseBackgroundClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose a screensaver background image";
                dialog.Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PNG files|*.png|JPEG files|*.jpg;*.jpeg|Bitmap files|*.bmp|All files|*.*";
                if (!string.IsNullOrWhiteSpace(_backgroundPath.Text))
                {
                    try
                    {
                        // GetDirectoryName throws on malformed paths; the catch just leaves the
                        // dialog's default starting folder.
                        string directory = Path.GetDirectoryName(_backgroundPath.Text);
                        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)) dialog.InitialDirectory = directory;
                    }
                    catch { }
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _backgroundPath.Text = dialog.FileName;
                    // The combo resets even if the chosen file lies inside the library, because
                    // the path came from the file picker, not the preset list.
                    _backgroundPreset.SelectedIndex = 0;
                }
            }
        }
        /// <summary>
        /// Mirror of BrowseBackgroundClick for the Image Reveal path and trail preset combo.
        /// </summary>
        private void BrowseTrailImageClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose an image for the bees to reveal";
                dialog.Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PNG files|*.png|JPEG files|*.jpg;*.jpeg|Bitmap files|*.bmp|All files|*.*";
                if (!string.IsNullOrWhiteSpace(_trailImagePath.Text))
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(_trailImagePath.Text);
                        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)) dialog.InitialDirectory = directory;
                    }
                    catch { }
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _trailImagePath.Text = dialog.FileName;
                    _trailPreset.SelectedIndex = 0;
                }
            }
        }
        /// <summary>
        /// Copies every control into the settings object; a combo with no selection (-1) is stored
        /// as 0, and HoneyColor is not copied because HoneyColorClick already stored it.
        /// </summary>
        private void ApplyControls()
        {
            _settings.BeeCount = _bees.Value;
            _settings.SpeedLevel = _speed.Value;
            _settings.SizeLevel = _size.Value;
            _settings.KillOnHover = _killOnHover.Checked;
            _settings.ExitOnMouseMove = _exitOnMouseMove != null && _exitOnMouseMove.Checked;
            // Only two display modes are written: 1 for background image and 0 for transparent.
            _settings.DisplayMode = _backgroundMode.Checked ? 1 : 0;
            // Paths are trimmed before saving, matching the trimmed comparisons used for presets
            // and removal.
            _settings.BackgroundImagePath = _backgroundPath.Text.Trim();
            _settings.BackgroundFit = _backgroundFit.SelectedIndex < 0 ? 0 : _backgroundFit.SelectedIndex;
            _settings.TrailMode = _trailMode.SelectedIndex < 0 ? 0 : _trailMode.SelectedIndex;
            _settings.TrailWidthLevel = _trailWidth.Value;
            if (_honeyTransparency != null) _settings.HoneyTransparency = _honeyTransparency.Value;
            _settings.TrailImagePath = _trailImagePath.Text.Trim();
            _settings.TrailImageFit = _trailImageFit.SelectedIndex < 0 ? 0 : _trailImageFit.SelectedIndex;
            if (_autoUpdate != null) _settings.AutoCheckUpdates = _autoUpdate.Checked;
        }
        /// <summary>
        /// Save errors are shown in a message box and leave the form open with its edits intact.
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            ApplyControls();
            try { _settings.Save(); MessageBox.Show(this, "Settings saved.", "BelleMex Bee Flight", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not save settings", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Shell execution opens the address in the user's default handler; failures are ignored so
        /// a broken link never raises an error.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Ticks of zero or below mean no check has been recorded, so a check is due; otherwise one
        /// is due once 24 hours have passed, and 23.5 hours since the last check returns false.
        /// </summary>
        private bool ShouldAutoCheck()
        {
            try
            {
                if (_settings.LastUpdateCheckUtcTicks <= 0) return true;
                // The DateTime constructor throws for ticks beyond its maximum, and the catch then
                // treats a check as due.
                DateTime last = new DateTime(_settings.LastUpdateCheckUtcTicks, DateTimeKind.Utc);
                return (DateTime.UtcNow - last).TotalHours >= 24.0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Writes the check time and auto-check choice into a freshly loaded copy and saves only
        /// that copy, so an update check does not persist the form's other unsaved edits.
        /// </summary>
        private void SaveUpdateCheckTime()
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                _settings.LastUpdateCheckUtcTicks = now;
                // A missing checkbox counts as auto-check on.
                _settings.AutoCheckUpdates = _autoUpdate == null || _autoUpdate.Checked;
                BeeSettings current = BeeSettings.Load();
                current.LastUpdateCheckUtcTicks = now;
                current.AutoCheckUpdates = _settings.AutoCheckUpdates;
                current.Save();
            }
            catch { }
        }

        /// <summary>
        /// Starts a background manifest fetch unless one is running; silent suppresses the error
        /// and up-to-date message boxes but not the prompt when a newer version exists.
        /// </summary>
        private void BeginUpdateCheck(bool silent)
        {
            if (_checkingUpdates) return;
            _checkingUpdates = true;
            // The button stays disabled until the UI-thread callback runs, preventing a second
            // manual check while one is pending.
            if (_checkUpdateButton != null) _checkUpdateButton.Enabled = false;
            if (_updateStatus != null) _updateStatus.Text = "Checking BelleMex Development for updates...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                BeeUpdateManifest manifest = null;
                Exception error = null;
                // The fetch runs on a thread-pool thread, and its result or exception is captured
                // in locals for the UI-thread callback.
                try { manifest = BeeUpdateService.FetchManifest(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    // BeginInvoke throws once the form's handle is gone, for example after the
                    // form closed during the fetch, and the catch drops the result.
                    this.BeginInvoke(new MethodInvoker(delegate
                    {
                        _checkingUpdates = false;
                        if (_checkUpdateButton != null) _checkUpdateButton.Enabled = true;
                        // The time is saved after failures too, so a failing automatic check waits
                        // another 24 hours before running again.
                        SaveUpdateCheckTime();
                        if (error != null)
                        {
                            if (_updateStatus != null) _updateStatus.Text = "Could not check for updates.\r\n" + error.Message;
                            if (!silent) MessageBox.Show(this, "Bee Flight could not check for updates right now.\r\n\r\n" + error.Message, "BelleMex Bee Flight", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // A null manifest or a version that is not newer both fall to the
                        // up-to-date branch.
                        if (manifest != null && BeeUpdateService.IsNewer(manifest.Version))
                        {
                            string text = "BelleMex Bee Flight " + manifest.Version + " is available.";
                            if (!string.IsNullOrWhiteSpace(manifest.Message)) text += "\r\n\r\n" + manifest.Message;
                            if (_updateStatus != null) _updateStatus.Text = text;
                            DialogResult result = MessageBox.Show(this, text + "\r\n\r\nDownload and start the update now?", "Bee Flight Update Available", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                            if (result == DialogResult.Yes) BeginUpdateDownload(manifest);
                        }
                        else
                        {
                            // The release version is appended only when the manifest has one, for
                            // example when the installed and released versions are equal.
                            string noUpdateText = "BelleMex Bee Flight is up to date. Installed version: " + ProductLinks.CurrentVersion + (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) ? "" : " | Release source version: " + manifest.Version);
                            if (_updateStatus != null) _updateStatus.Text = noUpdateText;
                            if (!silent) MessageBox.Show(this, noUpdateText, "BelleMex Bee Flight", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Called on the UI thread after the user agrees; downloads the installer in the
        /// background, then launches it and closes the form, or reports the error.
        /// </summary>
        private void BeginUpdateDownload(BeeUpdateManifest manifest)
        {
            if (_updateStatus != null) _updateStatus.Text = "Downloading BelleMex Bee Flight " + manifest.Version + "...";
            if (_checkUpdateButton != null) _checkUpdateButton.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string file = null;
                Exception error = null;
                // DownloadInstaller's returned path is launched later on the UI thread; any
                // exception is carried there in error.
                try { file = BeeUpdateService.DownloadInstaller(manifest); }
                catch (Exception ex) { error = ex; }
                try
                {
                    this.BeginInvoke(new MethodInvoker(delegate
                    {
                        if (_checkUpdateButton != null) _checkUpdateButton.Enabled = true;
                        if (error != null)
                        {
                            if (_updateStatus != null) _updateStatus.Text = "The update could not be downloaded.\r\n" + error.Message;
                            MessageBox.Show(this, "The update could not be downloaded.\r\n\r\n" + error.Message, "BelleMex Bee Flight", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        try
                        {
                            // The installer starts through the shell, and the form closes only
                            // after a successful start; if launching fails the form stays open
                            // with the message.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = file, UseShellExecute = true });
                            if (_updateStatus != null) _updateStatus.Text = "The update installer has started.";
                            Close();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, "The update downloaded, but Windows could not start the installer.\r\n\r\n" + ex.Message, "BelleMex Bee Flight", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }));
                }
                catch { }
            });
        }
        /// <summary>
        /// Shows a cached logo from the settings folder if one exists; otherwise downloads it in
        /// the background, writes the cache and shows it, and any failure keeps the icon
        /// placeholder.
        /// </summary>
        private void LoadCompanyLogo()
        {
            if (_aboutLogo == null) return;
            string cache = Path.Combine(BeeSettings.SettingsFolder, "BelleMexDevelopment-logo.png");
            try
            {
                if (File.Exists(cache))
                {
                    // Copying into a new Bitmap releases the cache file at once, so a later
                    // download can overwrite it.
                    using (Image cached = Image.FromFile(cache)) _aboutLogo.Image = new Bitmap(cached);
                    return;
                }
            }
            catch { }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Adds TLS 1.2 to the protocols WebClient may use, keeping the others; failure
                    // to set it is ignored.
                    try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                    byte[] bytes;
                    using (System.Net.WebClient client = new System.Net.WebClient())
                    {
                        client.Headers[System.Net.HttpRequestHeader.UserAgent] = "BelleMex-Bee-Flight/" + ProductLinks.CurrentVersion;
                        bytes = client.DownloadData("https://vendor.example/uploads/logo.png");
                    }
                    // The settings folder is created first because File.WriteAllBytes does not
                    // create missing directories.
                    Directory.CreateDirectory(BeeSettings.SettingsFolder);
                    File.WriteAllBytes(cache, bytes);
                    using (MemoryStream stream = new MemoryStream(bytes))
                    using (Image downloaded = Image.FromStream(stream))
                    {
                        // An image from a stream needs that stream alive, so a standalone Bitmap
                        // is made before the stream is disposed and only the copy crosses to the
                        // UI thread.
                        Bitmap copy = new Bitmap(downloaded);
                        this.BeginInvoke(new MethodInvoker(delegate
                        {
                            // The form or picture box may have been disposed while the download
                            // ran, so the copy is only assigned to a live control.
                            if (_aboutLogo != null && !_aboutLogo.IsDisposed) _aboutLogo.Image = copy;
                        }));
                    }
                }
                catch { }
            });
        }
        /// <summary>
        /// Applies and saves the current values, then starts this executable with /test; the new
        /// process gets only that argument, so it sees the edits only through the saved settings.
        /// </summary>
        private void PreviewClick(object sender, EventArgs e)
        {
            ApplyControls();
            // Save failures are ignored here, so the preview still starts, using whatever settings
            // are on disk.
            try { _settings.Save(); } catch { }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Application.ExecutablePath, Arguments = "/test", UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not start preview", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
