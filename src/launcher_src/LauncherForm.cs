/*
 * Provides a settings, update and launch window for a game client, keeping its settings in an INI
 * file beside the executable. The constructor builds the nested control tree, looks up named
 * controls to fill its readonly fields, wires events, then loads settings and the embedded site
 * page. The update and play buttons go through RunBusyAsync, which sets the shared _busy flag and
 * disables the buttons, saves settings on the UI thread and runs UpdateClient on a pool thread.
 * UpdateClient reads a JSON manifest and hash-checks each listed file. It downloads mismatches,
 * verifies them, backs up and replaces the targets, and reports through Log and SetStatus, which
 * marshal back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrilaTix
{
    internal sealed partial class LauncherForm : Form
    {
        private const string TitleText = "Fentario Open Beta";
        /// <summary>
        /// Read once when the type is initialized; a missing app setting falls back to the built-in
        /// value, and the same rule applies to SiteUrl below.
        /// </summary>
        private static readonly string ManifestUrl = ConfigurationManager.AppSettings["ManifestUrl"] ?? "https://game-portal.example/downloads/patches/manifest.json";
        private static readonly string SiteUrl = ConfigurationManager.AppSettings["SiteUrl"] ?? "https://game-portal.example/";
        /// <summary>
        /// Used only as defaults when config.ini has no connection keys; SaveSettings keeps any
        /// values already stored there.
        /// </summary>
        private const string ServerIp = "203.0.113.10";
        private const string ServerPort = "44406";

        /// <summary>
        /// Launcher folder without a trailing separator; config.ini, Main.exe and every manifest
        /// path are resolved under it.
        /// </summary>
        private readonly string _root;
        private readonly string _configPath;
        /// <summary>
        /// Working folder under the root for the downloaded manifest, downloaded files and
        /// timestamped backups.
        /// </summary>
        private readonly string _workDir;
        private readonly string _downloadDir;
        private readonly string _backupRoot;

        private readonly ComboBox _resolutionCombo;
        private readonly RadioButton _windowedRadio;
        private readonly RadioButton _fullscreenRadio;
        private readonly TrackBar _soundSlider;
        private readonly TrackBar _musicSlider;
        private readonly Label _soundValue;
        private readonly Label _musicValue;
        private readonly Label _statusLabel;
        private readonly TextBox _logBox;
        private readonly Button _updateButton;
        private readonly Button _playButton;
        private readonly Button _saveButton;
        private readonly Button _siteButton;
        private readonly WebBrowser _siteBrowser;
        /// <summary>
        /// Set only by SetBusy; while true, both update handlers return at once, so a second click
        /// cannot start another update during an await.
        /// </summary>
        private bool _busy;

        public LauncherForm()
        {
            // BaseDirectory normally ends in a separator, so trimming leaves a plain folder path
            // for Path.Combine and for IsCurrentExecutable comparisons.
            _root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            _configPath = Path.Combine(_root, "config.ini");
            _workDir = Path.Combine(_root, ".prilatix");
            _downloadDir = Path.Combine(_workDir, "downloads");
            _backupRoot = Path.Combine(_workDir, "backup");

            Text = TitleText;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1080, 680);
            Size = new Size(1180, 720);
            BackColor = Color.FromArgb(18, 21, 25);
            ForeColor = Color.FromArgb(232, 236, 240);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // The header is docked Top and root is docked Fill; WinForms docks from the end of the
            // Controls collection, so adding header after root lets it take its band first.
            Control header = CreateHeader();

            Panel frame = new Panel();
            frame.Dock = DockStyle.Fill;
            frame.BackColor = BackColor;

            Panel shell = new Panel();
            shell.Dock = DockStyle.Fill;
            // The shell's gold fill and 2-pixel padding show as a thin border around the frame.
            shell.BackColor = Color.FromArgb(226, 188, 88);
            shell.Padding = new Padding(2);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 2;
            root.RowCount = 1;
            root.Padding = new Padding(16, 0, 16, 16);
            root.BackColor = BackColor;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            Control left = CreateControlsPanel();
            Control right = CreateSitePanel();
            root.Controls.Add(left, 0, 0);
            root.Controls.Add(right, 1, 0);

            frame.Controls.Add(root);
            frame.Controls.Add(header);
            shell.Controls.Add(frame);
            Controls.Add(shell);

            // Find searches nested panels because searchAllChildren is true; [0] throws if no
            // control carries that Name, so these strings must match the names set in the Create
            // methods.
            _resolutionCombo = (ComboBox)left.Controls.Find("resolutionCombo", true)[0];
            _windowedRadio = (RadioButton)left.Controls.Find("windowedRadio", true)[0];
            _fullscreenRadio = (RadioButton)left.Controls.Find("fullscreenRadio", true)[0];
            _soundSlider = (TrackBar)left.Controls.Find("soundSlider", true)[0];
            _musicSlider = (TrackBar)left.Controls.Find("musicSlider", true)[0];
            _soundValue = (Label)left.Controls.Find("soundValue", true)[0];
            _musicValue = (Label)left.Controls.Find("musicValue", true)[0];
            _statusLabel = (Label)left.Controls.Find("statusLabel", true)[0];
            _logBox = (TextBox)left.Controls.Find("logBox", true)[0];
            _updateButton = (Button)left.Controls.Find("updateButton", true)[0];
            _playButton = (Button)left.Controls.Find("playButton", true)[0];
            _saveButton = (Button)left.Controls.Find("saveButton", true)[0];
            _siteButton = (Button)right.Controls.Find("siteButton", true)[0];
            _siteBrowser = (WebBrowser)right.Controls.Find("siteBrowser", true)[0];

            // Keeps each value label in step with its slider after load; LoadSettings still writes
            // the labels itself.
            _soundSlider.ValueChanged += delegate { _soundValue.Text = _soundSlider.Value.ToString(CultureInfo.InvariantCulture); };
            _musicSlider.ValueChanged += delegate { _musicValue.Text = _musicSlider.Value.ToString(CultureInfo.InvariantCulture); };
            _saveButton.Click += delegate { SaveSettingsWithMessage(); };
            // Async handlers return void to WinForms, but RunBusyAsync catches every exception, so
            // none escapes the click event.
            _updateButton.Click += async delegate { await RunUpdateOnlyAsync(); };
            _playButton.Click += async delegate { await RunUpdateAndPlayAsync(); };
            _siteButton.Click += delegate { OpenSite(); };

            // Runs after the field lookups because it writes to the combo, radios and sliders
            // found above.
            LoadSettings();
            LoadSite();
            Log("Launcher pregatit.");
        }

        /// <summary>
        /// Positions are fixed pixels: title and subtitle start near x 86, just right of the
        /// 58-pixel logo placed at x 18.
        /// </summary>
        private Control CreateHeader()
        {
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 92;
            header.Padding = new Padding(18, 14, 18, 12);
            header.BackColor = Color.FromArgb(12, 15, 19);

            Control logo = CreateLogoMark();

            Label title = new Label();
            title.Text = TitleText;
            title.AutoSize = true;
            title.Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold, GraphicsUnit.Point);
            title.ForeColor = Color.White;
            title.Location = new Point(86, 14);

            Label subtitle = new Label();
            subtitle.Text = "Launcher, update si setari client";
            subtitle.AutoSize = true;
            subtitle.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            subtitle.ForeColor = Color.FromArgb(156, 169, 181);
            subtitle.Location = new Point(89, 55);

            header.Controls.Add(logo);
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            return header;
        }

        /// <summary>
        /// Uses the embedded image when it loads; otherwise a 54-pixel label with fixed initials
        /// takes its place, so the header always has a mark.
        /// </summary>
        private static Control CreateLogoMark()
        {
            Image logo = LoadLogoImage();
            if (logo == null)
            {
                Label fallback = new Label();
                fallback.Text = "LM";
                fallback.AutoSize = false;
                fallback.TextAlign = ContentAlignment.MiddleCenter;
                fallback.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold, GraphicsUnit.Point);
                fallback.ForeColor = Color.FromArgb(20, 23, 27);
                fallback.BackColor = Color.FromArgb(226, 188, 88);
                fallback.Width = 54;
                fallback.Height = 54;
                fallback.Location = new Point(18, 18);
                return fallback;
            }

            PictureBox pictureBox = new PictureBox();
            pictureBox.Image = logo;
            pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox.BackColor = Color.FromArgb(8, 10, 13);
            pictureBox.Width = 58;
            pictureBox.Height = 58;
            pictureBox.Location = new Point(18, 17);
            pictureBox.TabStop = false;
            return pictureBox;
        }

        /// <summary>
        /// Looks up the manifest resource by exact name; a missing resource gives a null stream,
        /// and any exception while decoding also yields null, so a bad resource never stops the
        /// form from building.
        /// </summary>
        private static Image LoadLogoImage()
        {
            try
            {
                using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("fentario_logo_96.png"))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    return Image.FromStream(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A single column of nine rows: the fixed rows hold heading, resolution, mode, two
        /// sliders, save button and status. Row 7 takes the remaining height for the log, and the
        /// last 112-pixel row holds the two action buttons.
        /// </summary>
        private Control CreateControlsPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 9;
            panel.Padding = new Padding(0, 0, 14, 0);
            panel.BackColor = BackColor;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));

            panel.Controls.Add(new Label { Text = "Setari joc", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold, GraphicsUnit.Point), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            panel.Controls.Add(CreateLabeledControl("Rezolutie", CreateResolutionCombo()), 0, 1);
            panel.Controls.Add(CreateModeBlock(), 0, 2);
            panel.Controls.Add(CreateSliderBlock("Sunet efecte", "soundSlider", "soundValue"), 0, 3);
            panel.Controls.Add(CreateSliderBlock("Muzica", "musicSlider", "musicValue"), 0, 4);
            panel.Controls.Add(CreateButton("Salveaza setarile", "saveButton", Color.FromArgb(47, 57, 68)), 0, 5);

            // The Name values given here and on the log and buttons are the keys the constructor
            // uses to find them.
            Label status = new Label();
            status.Name = "statusLabel";
            status.Dock = DockStyle.Fill;
            status.Text = "Gata";
            status.ForeColor = Color.FromArgb(143, 211, 165);
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Padding = new Padding(0, 4, 0, 4);
            panel.Controls.Add(status, 0, 6);

            TextBox log = new TextBox();
            log.Name = "logBox";
            log.Dock = DockStyle.Fill;
            // The log is read-only and multiline and is filled only through Log, which appends a
            // line at a time.
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.BackColor = Color.FromArgb(23, 27, 32);
            log.ForeColor = Color.FromArgb(218, 224, 230);
            log.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            panel.Controls.Add(log, 0, 7);

            // Splits the 112-pixel bottom row into two equal halves, one per action button.
            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 1;
            actions.RowCount = 2;
            actions.BackColor = BackColor;
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            actions.Controls.Add(CreateButton("Verifica update", "updateButton", Color.FromArgb(48, 67, 84)), 0, 0);
            actions.Controls.Add(CreateButton("Update & Play", "playButton", Color.FromArgb(205, 166, 64)), 0, 1);
            panel.Controls.Add(actions, 0, 8);

            return panel;
        }

        /// <summary>
        /// Three rows: a fixed heading, the browser taking all leftover height, and a fixed row for
        /// the open-in-browser button.
        /// </summary>
        private Control CreateSitePanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 3;
            panel.BackColor = BackColor;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));

            Label label = new Label();
            label.Text = "Site Fentario";
            label.Dock = DockStyle.Fill;
            label.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold, GraphicsUnit.Point);
            label.ForeColor = Color.White;
            label.TextAlign = ContentAlignment.MiddleLeft;

            Panel webFrame = new Panel();
            webFrame.Dock = DockStyle.Fill;
            webFrame.BackColor = Color.FromArgb(23, 27, 32);
            webFrame.Padding = new Padding(1);

            WebBrowser browser = new WebBrowser();
            browser.Name = "siteBrowser";
            browser.Dock = DockStyle.Fill;
            // Script error dialogs are hidden, and drop, shortcuts and the context menu are turned
            // off, so the embedded page stays a plain view inside the launcher.
            browser.ScriptErrorsSuppressed = true;
            browser.AllowWebBrowserDrop = false;
            browser.WebBrowserShortcutsEnabled = false;
            browser.IsWebBrowserContextMenuEnabled = false;
            webFrame.Controls.Add(browser);

            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(webFrame, 0, 1);
            panel.Controls.Add(CreateButton("Deschide site-ul in browser", "siteButton", Color.FromArgb(47, 57, 68)), 0, 2);
            return panel;
        }

        /// <summary>
        /// The items use the exact "W x H" form that LoadSettings rebuilds from the INI and
        /// SaveSettings splits on 'x'.
        /// </summary>
        private Control CreateResolutionCombo()
        {
            ComboBox combo = new ComboBox();
            combo.Name = "resolutionCombo";
            combo.Dock = DockStyle.Fill;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.BackColor = Color.FromArgb(31, 36, 43);
            combo.ForeColor = Color.White;
            combo.FlatStyle = FlatStyle.Flat;
            combo.Items.AddRange(new object[] { "800 x 600", "1024 x 768", "1280 x 720", "1280 x 800", "1366 x 768", "1600 x 900", "1920 x 1080" });
            // Index 1 is "1024 x 768", the same default LoadSettings uses, and it leaves
            // SelectedItem non-null for SaveSettings.
            combo.SelectedIndex = 1;
            return combo;
        }

        private Control CreateModeBlock()
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 2;
            panel.BackColor = BackColor;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.Controls.Add(CreateSmallLabel("Mod ecran"), 0, 0);

            // Both radio buttons share this one parent, so WinForms treats them as a group and
            // checking one unchecks the other.
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.FlowDirection = FlowDirection.LeftToRight;
            flow.WrapContents = false;
            flow.BackColor = BackColor;
            RadioButton windowed = CreateRadio("Windowed", "windowedRadio");
            RadioButton fullscreen = CreateRadio("Fullscreen", "fullscreenRadio");
            flow.Controls.Add(windowed);
            flow.Controls.Add(fullscreen);
            panel.Controls.Add(flow, 0, 1);
            return panel;
        }

        /// <summary>
        /// Builds a 2 by 2 grid: caption and numeric value on the top row, and a 0–10 slider
        /// spanning both columns below. The start value of 5 and the label text "5" match the
        /// fallback LoadSettings uses.
        /// </summary>
        private Control CreateSliderBlock(string labelText, string sliderName, string valueName)
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 2;
            panel.RowCount = 2;
            panel.BackColor = BackColor;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Label label = CreateSmallLabel(labelText);
            Label value = new Label();
            value.Name = valueName;
            value.Dock = DockStyle.Fill;
            value.Text = "5";
            value.ForeColor = Color.FromArgb(226, 188, 88);
            value.TextAlign = ContentAlignment.MiddleRight;

            TrackBar slider = new TrackBar();
            slider.Name = sliderName;
            slider.Dock = DockStyle.Fill;
            slider.Minimum = 0;
            slider.Maximum = 10;
            slider.TickFrequency = 1;
            slider.Value = 5;
            slider.BackColor = BackColor;

            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(value, 1, 0);
            panel.Controls.Add(slider, 0, 1);
            panel.SetColumnSpan(slider, 2);
            return panel;
        }

        /// <summary>
        /// Stacks a small caption in a 24-pixel row above the given control, which fills the rest.
        /// </summary>
        private Control CreateLabeledControl(string labelText, Control inner)
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 2;
            panel.BackColor = BackColor;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.Controls.Add(CreateSmallLabel(labelText), 0, 0);
            panel.Controls.Add(inner, 0, 1);
            return panel;
        }

        private static Label CreateSmallLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.ForeColor = Color.FromArgb(156, 169, 181);
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        private static RadioButton CreateRadio(string text, string name)
        {
            RadioButton radio = new RadioButton();
            radio.Name = name;
            radio.Text = text;
            radio.AutoSize = true;
            radio.ForeColor = Color.FromArgb(232, 236, 240);
            radio.Margin = new Padding(0, 6, 20, 0);
            return radio;
        }

        /// <summary>
        /// Picks dark text for bright fills and white for dark ones. For example, (205,166,64)
        /// scores about 166 in IsBright and gets dark text, while (47,57,68) scores about 55 and
        /// gets white.
        /// </summary>
        private static Button CreateButton(string text, string name, Color color)
        {
            Color textColor = IsBright(color) ? Color.FromArgb(20, 17, 10) : Color.White;
            ModernButton button = new ModernButton();
            button.Name = name;
            button.Text = text;
            button.Dock = DockStyle.Fill;
            // With mnemonics off, the '&' in "Update & Play" is drawn as a literal character
            // instead of marking an access key.
            button.UseMnemonic = false;
            button.BaseColor = color;
            button.TextColor = textColor;
            button.BorderColor = Color.Transparent;
            button.BorderThickness = 0f;
            button.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point);
            button.Cursor = Cursors.Hand;
            button.Padding = new Padding(14, 0, 14, 1);
            button.Margin = new Padding(0, 6, 0, 6);
            return button;
        }

        /// <summary>
        /// Weighted luma using 0.299, 0.587 and 0.114 on a 0–255 scale; anything above 150 counts
        /// as bright.
        /// </summary>
        private static bool IsBright(Color color)
        {
            return (color.R * 0.299) + (color.G * 0.587) + (color.B * 0.114) > 150.0;
        }

        /// <summary>
        /// Linear mix per channel with amount clamped to 0..1, so from (0,0,0) to (200,100,50) at
        /// 0.5 gives (100,50,25). The result is always opaque.
        /// </summary>
        private static Color Blend(Color from, Color to, double amount)
        {
            amount = Math.Max(0.0, Math.Min(1.0, amount));
            int red = (int)Math.Round(from.R + ((to.R - from.R) * amount));
            int green = (int)Math.Round(from.G + ((to.G - from.G) * amount));
            int blue = (int)Math.Round(from.B + ((to.B - from.B) * amount));
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Values absent from the file fall back to the defaults given in each Get call. A width
        /// and height pair not in the combo list leaves the current selection unchanged.
        /// </summary>
        private void LoadSettings()
        {
            IniFile ini = IniFile.Load(_configPath);
            string width = ini.Get("Window", "Width", "1024");
            string height = ini.Get("Window", "Height", "768");
            string resolution = width + " x " + height;
            if (_resolutionCombo.Items.Contains(resolution))
            {
                _resolutionCombo.SelectedItem = resolution;
            }
            // Any stored value other than "0", including a missing key, means windowed; fullscreen
            // is always its inverse.
            _windowedRadio.Checked = ini.Get("Window", "Windowed", "1") != "0";
            _fullscreenRadio.Checked = !_windowedRadio.Checked;
            // Clamping happens before assignment because TrackBar.Value throws outside
            // Minimum..Maximum: "15" becomes 10, "-3" becomes 0, and unparsable text becomes 5.
            _soundSlider.Value = Clamp(ParseInt(ini.Get("Audio", "SoundVolume", "5"), 5), 0, 10);
            _musicSlider.Value = Clamp(ParseInt(ini.Get("Audio", "MusicVolume", "5"), 5), 0, 10);
            _soundValue.Text = _soundSlider.Value.ToString(CultureInfo.InvariantCulture);
            _musicValue.Text = _musicSlider.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used only by the save button; failures are logged and shown in a message box instead of
        /// leaving the click handler.
        /// </summary>
        private void SaveSettingsWithMessage()
        {
            try
            {
                SaveSettings();
                SetStatus("Setarile au fost salvate.", true);
                Log("Setari salvate.");
            }
            catch (Exception ex)
            {
                ShowCleanError("Nu am putut salva setarile.", ex);
            }
        }

        /// <summary>
        /// Reloads the existing file and rewrites every key, keeping stored LOGIN and connection
        /// values or writing their defaults, while window and audio keys come from the controls. It
        /// can throw; each caller catches the exception.
        /// </summary>
        private void SaveSettings()
        {
            IniFile ini = IniFile.Load(_configPath);
            // Splits "1920 x 1080" into "1920 " and " 1080", which the trims below turn into
            // "1920" and "1080".
            string[] resolution = _resolutionCombo.SelectedItem.ToString().Split(new[] { 'x', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            string width = resolution[0].Trim();
            string height = resolution[1].Trim();
            ini.Set("LOGIN", "RememberMe", ini.Get("LOGIN", "RememberMe", "0"));
            ini.Set("LOGIN", "Language", ini.Get("LOGIN", "Language", "Eng"));
            ini.Set("LOGIN", "EncryptedUsername", ini.Get("LOGIN", "EncryptedUsername", string.Empty));
            ini.Set("LOGIN", "EncryptedPassword", ini.Get("LOGIN", "EncryptedPassword", string.Empty));
            ini.Set("Window", "Width", width);
            ini.Set("Window", "Height", height);
            ini.Set("Window", "Windowed", _windowedRadio.Checked ? "1" : "0");
            ini.Set("Audio", "SoundVolume", _soundSlider.Value.ToString(CultureInfo.InvariantCulture));
            ini.Set("Audio", "MusicVolume", _musicSlider.Value.ToString(CultureInfo.InvariantCulture));
            ini.Set("CONNECTION SETTINGS", "ServerIP", ini.Get("CONNECTION SETTINGS", "ServerIP", ServerIp));
            ini.Set("CONNECTION SETTINGS", "ServerPort", ini.Get("CONNECTION SETTINGS", "ServerPort", ServerPort));
            ini.Save(_configPath);
        }

        /// <summary>
        /// Settings are saved on the UI thread because they read controls. UpdateClient then runs
        /// on a pool thread because it blocks on network and disk, and the status after the await
        /// runs back on the UI context.
        /// </summary>
        private async Task RunUpdateOnlyAsync()
        {
            if (_busy)
            {
                return;
            }
            await RunBusyAsync(async delegate
            {
                SaveSettings();
                await Task.Run(() => UpdateClient());
                SetStatus("Clientul este la zi.", true);
            });
        }

        /// <summary>
        /// StartGame is reached only when the update finished without throwing; any failure ends in
        /// RunBusyAsync's error path and the game is not launched.
        /// </summary>
        private async Task RunUpdateAndPlayAsync()
        {
            if (_busy)
            {
                return;
            }
            await RunBusyAsync(async delegate
            {
                SaveSettings();
                await Task.Run(() => UpdateClient());
                StartGame();
            });
        }

        /// <summary>
        /// SetBusy(false) sits in finally so the buttons come back after success or failure. The
        /// catch also covers exceptions rethrown by awaited pool tasks, and it runs on the UI
        /// thread.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            try
            {
                SetBusy(true);
                SetStatus("Lucrez...", true);
                await action();
            }
            catch (Exception ex)
            {
                SetStatus("Actiunea nu a reusit.", false);
                ShowCleanError("Actiunea nu a reusit.", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Runs on a pool thread, so it touches no controls directly and reports only through Log,
        /// which marshals. Any exception stops the remaining files; files already replaced stay
        /// replaced.
        /// </summary>
        private void UpdateClient()
        {
            Directory.CreateDirectory(_downloadDir);
            Directory.CreateDirectory(_backupRoot);

            Log("Verific update Fentario...");
            string manifestPath = Path.Combine(_downloadDir, "manifest.json");
            // The manifest is saved to disk first and then read as UTF-8 text, and each run
            // overwrites the previous copy.
            DownloadFile(ManifestUrl, manifestPath);

            string manifestText = File.ReadAllText(manifestPath, Encoding.UTF8);
            PatchManifest manifest = new JavaScriptSerializer().Deserialize<PatchManifest>(manifestText);
            // An empty file list or a blank baseUrl is rejected outright, because every download
            // URL may be built from baseUrl.
            if (manifest == null || manifest.files == null || manifest.files.Count == 0 || string.IsNullOrWhiteSpace(manifest.baseUrl))
            {
                throw new InvalidOperationException("Manifestul de update nu este complet.");
            }

            Log("Versiune disponibila: " + manifest.version);
            int changed = 0;
            foreach (PatchFile file in manifest.files)
            {
                // Entries without a path or hash are skipped without a log line.
                if (file == null || string.IsNullOrWhiteSpace(file.path) || string.IsNullOrWhiteSpace(file.sha256))
                {
                    continue;
                }

                // Only an entry whose whole path equals config.ini, ignoring case, is protected; a
                // path such as sub/config.ini does not match and is processed.
                if (string.Equals(file.path, "config.ini", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Pastrat setarile locale.");
                    continue;
                }

                // Throws for rooted or escaping paths, which aborts the whole update rather than
                // skipping the entry.
                string targetPath = ResolveSafeChildPath(_root, file.path);
                // GetSha256 returns uppercase hex, so manifest hashes in either case compare
                // equal. A missing file yields an empty string, which never matches a non-blank
                // hash, so the file is downloaded.
                string expectedHash = file.sha256.ToUpperInvariant();
                string currentHash = File.Exists(targetPath) ? GetSha256(targetPath) : string.Empty;
                if (currentHash == expectedHash)
                {
                    Log("OK " + FriendlyPath(file.path));
                    continue;
                }

                string sourceUrl = GetFileUrl(manifest, file);
                // Downloads are flattened into one folder, so "Data/Item.bmd" is saved as
                // "Data_Item.bmd".
                string downloadPath = Path.Combine(_downloadDir, SanitizeFileName(file.path));
                Log("Descarc " + FriendlyPath(file.path));
                DownloadFile(sourceUrl, downloadPath);
                string downloadedHash = GetSha256(downloadPath);
                // A downloaded file that fails the hash check stops the update before anything is
                // copied over that target.
                if (downloadedHash != expectedHash)
                {
                    throw new InvalidOperationException("Un fisier descarcat nu a trecut verificarea: " + FriendlyPath(file.path));
                }

                // A running executable cannot be overwritten on Windows, so the launcher's own new
                // copy is written beside it with a .pending suffix and is not counted as changed.
                if (IsCurrentExecutable(targetPath))
                {
                    File.Copy(downloadPath, targetPath + ".pending", true);
                    Log("Launcher update pregatit pentru urmatoarea pornire.");
                }
                else
                {
                    BackupAndReplace(file.path, targetPath, downloadPath);
                    changed++;
                    Log("Actualizat " + FriendlyPath(file.path));
                }
            }

            // The count covers only files copied into place; a pending launcher copy is not
            // included.
            Log(changed > 0 ? "Update complet: " + changed + " fisier(e)." : "Clientul este deja la zi.");
        }

        /// <summary>
        /// All replacements within the same second share one backup folder named by local time down
        /// to seconds, keeping each file's relative layout. Files that did not exist before are
        /// copied in with no backup.
        /// </summary>
        private void BackupAndReplace(string relativePath, string targetPath, string sourcePath)
        {
            string stampedBackup = Path.Combine(_backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            if (File.Exists(targetPath))
            {
                string backupPath = ResolveSafeChildPath(stampedBackup, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                File.Copy(targetPath, backupPath, true);
            }

            // Creates any new subfolder named in the manifest path before copying.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.Copy(sourcePath, targetPath, true);
        }

        private static string GetFileUrl(PatchManifest manifest, PatchFile file)
        {
            if (!string.IsNullOrWhiteSpace(file.url) && (file.url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || file.url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                return file.url;
            }
            string baseUrl = manifest.baseUrl.TrimEnd('/');
            string relative = (file.url ?? file.path).TrimStart('/');
            return baseUrl + "/" + relative.Replace("\\", "/");
        }

        /// <summary>
        /// Synchronous download that blocks the calling thread, overwrites any existing target
        /// file, and sends the window title as the User-Agent.
        /// </summary>
        private static void DownloadFile(string url, string targetPath)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = TitleText;
                client.DownloadFile(url, targetPath);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the update await. A missing Main.exe throws, and
        /// RunBusyAsync reports it. The game starts through the shell with the launcher folder as
        /// its working directory.
        /// </summary>
        private void StartGame()
        {
            string exePath = Path.Combine(_root, "Main.exe");
            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException("Nu gasesc fisierul jocului langa launcher.");
            }

            Log("Pornesc jocul...");
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = exePath;
            info.WorkingDirectory = _root;
            info.UseShellExecute = true;
            Process.Start(info);
            SetStatus("Jocul a fost pornit.", true);
        }

        /// <summary>
        /// Only exceptions thrown by the Navigate call itself are caught and logged; the
        /// constructor calls this once.
        /// </summary>
        private void LoadSite()
        {
            try
            {
                _siteBrowser.Navigate(SiteUrl);
            }
            catch
            {
                Log("Site-ul nu a putut fi incarcat in launcher.");
            }
        }

        /// <summary>
        /// Hands the URL to the shell, which opens it in the user's default handler.
        /// </summary>
        private static void OpenSite()
        {
            Process.Start(new ProcessStartInfo { FileName = SiteUrl, UseShellExecute = true });
        }

        /// <summary>
        /// Called only from RunBusyAsync on the UI thread, so it changes control state without
        /// marshalling; it covers all four buttons, including the site button.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _updateButton.Enabled = !busy;
            _playButton.Enabled = !busy;
            _saveButton.Enabled = !busy;
            _siteButton.Enabled = !busy;
        }

        /// <summary>
        /// From a worker thread the update is queued with BeginInvoke and the method returns before
        /// the label changes; green marks success and red marks failure.
        /// </summary>
        private void SetStatus(string message, bool ok)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { SetStatus(message, ok); }));
                return;
            }
            _statusLabel.Text = message;
            _statusLabel.ForeColor = ok ? Color.FromArgb(143, 211, 165) : Color.FromArgb(235, 126, 126);
        }

        /// <summary>
        /// Worker-thread calls are posted in order with BeginInvoke, so lines appear in the order
        /// they were logged, each prefixed with local time.
        /// </summary>
        private void Log(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { Log(message); }));
                return;
            }
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message;
            _logBox.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Writes the error to the log and shows a modal warning owned by the form; callers reach
        /// it on the UI thread.
        /// </summary>
        private void ShowCleanError(string title, Exception ex)
        {
            Log(title + " " + ex.Message);
            MessageBox.Show(this, title + Environment.NewLine + Environment.NewLine + ex.Message, TitleText, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath and compared ignoring case, so different
        /// spellings of the same location still match.
        /// </summary>
        private bool IsCurrentExecutable(string targetPath)
        {
            string current = Path.GetFullPath(Application.ExecutablePath);
            return string.Equals(Path.GetFullPath(targetPath), current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects blank, rooted and ".." paths, including names like "v1..2.dat", and then
        /// confirms the combined full path starts with the base plus a separator. With base
        /// C:\Game, "Data\a.bmd" resolves to C:\Game\Data\a.bmd. The added separator also keeps a
        /// sibling such as C:\GameX from passing the prefix test.
        /// </summary>
        private static string ResolveSafeChildPath(string basePath, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new InvalidOperationException("Manifestul contine o cale goala.");
            }
            if (Path.IsPathRooted(relativePath) || relativePath.Contains(".."))
            {
                throw new InvalidOperationException("Manifestul contine o cale nesigura.");
            }
            string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullTarget = Path.GetFullPath(Path.Combine(fullBase, relativePath));
            if (!fullTarget.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Manifestul contine o cale nesigura.");
            }
            return fullTarget;
        }

        /// <summary>
        /// Hashes the whole file and returns 64 uppercase hex characters with BitConverter's dashes
        /// removed, the same form UpdateClient compares.
        /// </summary>
        private static string GetSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Replaces every invalid file-name character, plus both slash kinds, with '_', so any
        /// relative path becomes a single file name in the download folder.
        /// </summary>
        private static string SanitizeFileName(string path)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder(path.Length);
            foreach (char c in path)
            {
                builder.Append(invalid.Contains(c) || c == '\\' || c == '/' ? '_' : c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Maps a file name to a short label for the log; the specific names are tested before the
        /// generic extension rule, so Main.exe never falls through to it. Anything unmatched is
        /// logged with its full manifest path.
        /// </summary>
        private static string FriendlyPath(string path)
        {
            string name = Path.GetFileName(path ?? string.Empty);
            if (name.Equals("Main.exe", StringComparison.OrdinalIgnoreCase)) return "client joc";
            if (name.Equals("PrilaTix.exe", StringComparison.OrdinalIgnoreCase)) return "launcher";
            if (name.Equals("config.ini", StringComparison.OrdinalIgnoreCase)) return "setari locale";
            if (name.IndexOf("MUnique", StringComparison.OrdinalIgnoreCase) >= 0) return "componenta retea";
            if (name.IndexOf("Update_And_Play", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Start_", StringComparison.OrdinalIgnoreCase) >= 0) return "componenta lansare";
            if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)) return "componenta client";
            return path;
        }

        /// <summary>
        /// Parses invariantly with integer style, which allows surrounding spaces and a sign;
        /// anything else, including null, returns the fallback.
        /// </summary>
        private static int ParseInt(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Bounds value to min..max, so Clamp(12, 0, 10) is 10 and Clamp(-1, 0, 10) is 0.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Lowercase property names are the JSON keys JavaScriptSerializer matches when filling the
        /// manifest.
        /// </summary>
        private sealed class PatchManifest
        {
            public string version { get; set; }
            public string baseUrl { get; set; }
            public List<PatchFile> files { get; set; }
        }

        /// <summary>
        /// One manifest entry: path is relative to the launcher folder, url is optional and either
        /// absolute or relative to baseUrl, and sha256 is the hex digest of the expected content.
        /// </summary>
        private sealed class PatchFile
        {
            public string path { get; set; }
            public string url { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
        }
    }
}
