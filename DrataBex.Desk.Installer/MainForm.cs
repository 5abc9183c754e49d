/*
 * Builds the installer window, which runs either a full configuration form or a short
 * upgrade/reinstall screen, and hands the resulting install plan to the install workflow. The
 * constructor first fills the fields with defaults, then checks whether an application executable
 * or a current-user settings file already exists at the default locations; if either does, that
 * plan is kept as the maintenance plan and the form shows only a readiness summary and a log.
 * Otherwise every field is shown, and the install button turns the field values into a new plan.
 * Progress messages from the workflow update the status label and log on the UI thread.
 */
using System.Diagnostics;
using System.Threading;

namespace DrataBex.Desk.Installer;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Source folder holding the files to install; the upgrade path ignores it and always uses the
    /// installer's own folder.
    /// </summary>
    private readonly TextBox _payloadRoot = new() { Width = 520 };
    private readonly TextBox _installRoot = new() { Width = 520 };
    private readonly CheckBox _installPrerequisites = new() { Text = "Install/check .NET Desktop Runtime and WebView2", Checked = true, AutoSize = true };
    private readonly CheckBox _writeSettings = new() { Text = "Write Desktop settings for the current user", Checked = true, AutoSize = true };
    private readonly CheckBox _startMenuShortcut = new() { Text = "Start Menu shortcut", Checked = true, AutoSize = true };
    private readonly CheckBox _desktopShortcut = new() { Text = "Desktop shortcut", Checked = true, AutoSize = true };
    private readonly CheckBox _enableAutoStart = new() { Text = "Start with Windows for current user", AutoSize = true };
    private readonly CheckBox _launchAfterInstall = new() { Text = "Launch after install", Checked = true, AutoSize = true };
    /// <summary>
    /// These bounds match the clamp in ApplyPlan, so imported values outside 1–3600 never reach
    /// this control.
    /// </summary>
    private readonly NumericUpDown _pollingSeconds = new() { Minimum = 1, Maximum = 3600, Value = 5, Width = 90 };
    private readonly CheckBox _autoPrint = new() { Text = "Auto print on close", Checked = true, AutoSize = true };
    private readonly TextBox _printerName = new() { Width = 220 };
    private readonly TextBox _departmentCode = new() { Width = 100 };
    private readonly TextBox _reportTimeZoneId = new() { Width = 220 };
    private readonly TextBox _externalWebPageUrl = new() { Width = 520 };
    private readonly TextBox _displayName = new() { Width = 220 };
    private readonly TextBox _location = new() { Width = 220 };
    private readonly TextBox _stationCode = new() { Width = 120 };
    private readonly TextBox _stationName = new() { Width = 220 };
    private readonly TextBox _loginAgency = new() { Width = 160 };
    private readonly TextBox _loginUserName = new() { Width = 180 };
    /// <summary>
    /// Masked in the UI, but BuildPlanFromFields passes the text into the plan unchanged.
    /// </summary>
    private readonly TextBox _loginPassword = new() { Width = 180, UseSystemPasswordChar = true };
    private readonly TextBox _allowedUrlFragment = new() { Width = 300 };
    /// <summary>
    /// Same rule as polling seconds: ApplyPlan clamps imported values to 1–1440 before assigning
    /// them.
    /// </summary>
    private readonly NumericUpDown _reloadMinutes = new() { Minimum = 1, Maximum = 1440, Value = 15, Width = 90 };
    /// <summary>
    /// Items are added in Screen.AllScreens order by LoadDisplays, so the selected index is also
    /// the screen index stored in the plan.
    /// </summary>
    private readonly ComboBox _displaySelector = new() { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _openWebOnStartup = new() { Text = "Open full-screen web display when Desktop starts", AutoSize = true };
    private readonly Button _browsePayloadButton = new() { Text = "Browse...", Width = 90 };
    private readonly Button _browseInstallButton = new() { Text = "Browse...", Width = 90 };
    private readonly Button _importSettingsButton = new() { Text = "Import settings JSON...", Width = 150 };
    private readonly Button _installButton = new()
    {
        Text = "Install Desktop",
        Width = 160,
        Height = 40,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(18, 99, 190),
        ForeColor = Color.White
    };
    private readonly Label _statusLabel = new() { AutoSize = true, Text = "Ready to install DrataBex Desk.", ForeColor = Color.FromArgb(58, 72, 89) };
    private readonly Label _readinessLabel = new() { AutoSize = true, MaximumSize = new Size(720, 0), ForeColor = Color.FromArgb(58, 72, 89) };
    private readonly TextBox _log = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 760, Height = 160, ReadOnly = true, BackColor = Color.White };
    private readonly ProgressBar _progressBar = new() { Width = 420, Height = 18, Style = ProgressBarStyle.Continuous };
    private readonly FlowLayoutPanel _contentPanel = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(18, 18, 18, 12),
        BackColor = Color.FromArgb(245, 247, 250)
    };
    /// <summary>
    /// One workflow instance serves the form; the install button is disabled while it runs, so it
    /// never runs two plans at once.
    /// </summary>
    private readonly DesktopInstallWorkflow _workflow = new();
    /// <summary>
    /// Mirrors the combo box items one for one, in the same order.
    /// </summary>
    private readonly List<DisplayInfoModel> _displays = [];
    /// <summary>
    /// Null means a fresh install with the full form. Non-null means an existing executable or
    /// settings file was found; this plan is then reused for every run, and only a few of its
    /// values are overwritten in BuildPlan.
    /// </summary>
    private DesktopInstallPlan? _maintenancePlan;
    /// <summary>
    /// True when the application executable already exists. This selects the upgrade wording,
    /// forces a launch after install, and makes a successful run close the form.
    /// </summary>
    private bool _existingInstallationDetected;
    private bool _existingSettingsDetected;
    /// <summary>
    /// ProductVersion of the existing executable. It can be null, and RefreshReadinessSummary then
    /// leaves the version out of the summary.
    /// </summary>
    private string? _existingVersion;

    public MainForm(string? installDirectory = null)
    {
        Text = "DrataBex Desk Installer";
        Width = 900;
        Height = 960;
        MinimumSize = new Size(880, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 247, 250);
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "favicon.ico");
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }

        // Defaults must be set before detection, because DetectMaintenanceInstall builds its
        // candidate plan from the field values. The optional directory replaces the default
        // install root before that check, so detection looks in the requested folder.
        SetDefaults();
        if (installDirectory != null)
        {
            _installRoot.Text = installDirectory;
        }
        DetectMaintenanceInstall();
        // BuildUi must run after detection because it picks the upgrade or full layout from
        // _maintenancePlan.
        BuildUi();
        if (_maintenancePlan == null)
        {
            // Monitors matter only for the kiosk fields, and those appear only in the full form.
            LoadDisplays();
        }
        // The handlers below are attached after setup, so this explicit call gives the summary its
        // first text.
        RefreshReadinessSummary();

        _browsePayloadButton.Click += (_, _) => BrowseFolder(_payloadRoot);
        _browseInstallButton.Click += (_, _) => BrowseFolder(_installRoot);
        _importSettingsButton.Click += (_, _) => ImportSettings();
        _installButton.Click += async (_, _) => await InstallAsync();
        _writeSettings.CheckedChanged += (_, _) => RefreshReadinessSummary();
        _installPrerequisites.CheckedChanged += (_, _) => RefreshReadinessSummary();
        _enableAutoStart.CheckedChanged += (_, _) => RefreshReadinessSummary();
    }

    private void SetDefaults()
    {
        _payloadRoot.Text = AppContext.BaseDirectory;
        // Taken from a fresh plan so the default install folder is defined in one place, the plan
        // type.
        _installRoot.Text = new DesktopInstallPlan().InstallRoot;
        _departmentCode.Text = string.Empty;
        _reportTimeZoneId.Text = TimeZoneInfo.Local.Id;
        _externalWebPageUrl.Text = string.Empty;
        _displayName.Text = Environment.MachineName;
        _allowedUrlFragment.Text = "dashboard.iamresponding.com";
    }

    private void BuildUi()
    {
        // Removes the flat button's border so only the blue fill shows.
        _installButton.FlatAppearance.BorderSize = 0;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            BackColor = BackColor
        };
        // The header and footer rows size to their content, and the middle row takes all remaining
        // height, so only the content panel scrolls.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _contentPanel.Controls.Add(BuildBannerPanel());
        _contentPanel.Controls.Add(Section("Install Readiness", _readinessLabel));
        // In maintenance mode the settings, import, kiosk and shortcut controls are never added,
        // so the user cannot edit the reused plan.
        if (_maintenancePlan == null)
        {
            _contentPanel.Controls.Add(Section("Payload and Destination",
                Row(Labeled("Payload root", _payloadRoot), _browsePayloadButton),
                Row(Labeled("Install folder", _installRoot), _browseInstallButton),
                _installPrerequisites));
            _contentPanel.Controls.Add(Section("Settings Source", _writeSettings, _importSettingsButton));
            _contentPanel.Controls.Add(Section("License",
                new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(720, 0),
                    Text = "Activate your license in Desktop Settings > License after installation. Your organization manages API access and purchased installations in web administration. Activation is shared by Windows users on this machine. Installation does not consume a license seat."
                }));
            _contentPanel.Controls.Add(Section("Polling and Printing",
                Row(Labeled("Polling seconds", _pollingSeconds), _autoPrint, Labeled("Printer", _printerName))));
            _contentPanel.Controls.Add(Section("API Report Rendering",
                Labeled("Report time zone", _reportTimeZoneId)));
            _contentPanel.Controls.Add(Section("Kiosk Web Display",
                Labeled("Display page URL", _externalWebPageUrl),
                Row(Labeled("Display name", _displayName), Labeled("Location", _location)),
                Row(Labeled("Station code", _stationCode), Labeled("Station name", _stationName)),
                Row(Labeled("Login agency", _loginAgency), Labeled("Login user", _loginUserName), Labeled("Login password", _loginPassword)),
                Row(Labeled("Allowed URL fragment", _allowedUrlFragment), Labeled("Reload minutes", _reloadMinutes)),
                Labeled("Assigned monitor", _displaySelector),
                _openWebOnStartup));
            _contentPanel.Controls.Add(Section("Shortcuts and Startup", _startMenuShortcut, _desktopShortcut, _enableAutoStart, _launchAfterInstall));
            _contentPanel.Controls.Add(Section("Install log", _log));
        }
        else
        {
            _contentPanel.Controls.Add(Section("Upgrade log", _log));
        }

        var viewport = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0),
            BackColor = BackColor
        };
        viewport.Controls.Add(_contentPanel);

        layout.Controls.Add(BuildHeaderPanel(), 0, 0);
        layout.Controls.Add(viewport, 0, 1);
        layout.Controls.Add(BuildFooterPanel(), 0, 2);
        Controls.Add(layout);
    }

    private Control BuildHeaderPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 102,
            Padding = new Padding(24, 20, 24, 16),
            BackColor = Color.FromArgb(17, 38, 68)
        };

        // Title and subtitle follow the same mode switch as the body.
        panel.Controls.Add(new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Text = _maintenancePlan == null ? "DrataBex Desk Installer" : "DrataBex Desk Upgrade",
            Font = new Font(Font.FontFamily, 18, FontStyle.Bold),
            ForeColor = Color.White
        });
        panel.Controls.Add(new Label
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            Text = _maintenancePlan == null
                ? "Installs DrataBex Desk and configures the current user's settings."
                : "Updates DrataBex Desk while retaining all current-user settings and preferences.",
            ForeColor = Color.FromArgb(214, 223, 234)
        });
        return panel;
    }

    private Control BuildFooterPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(18, 12, 18, 18),
            BackColor = Color.White
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var progressPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };

        // Status text sits above the progress bar in a top-down stack; the install button gets the
        // auto-sized right column.
        progressPanel.Controls.Add(_statusLabel);
        progressPanel.Controls.Add(_progressBar);

        panel.Controls.Add(progressPanel, 0, 0);
        panel.Controls.Add(_installButton, 1, 0);
        return panel;
    }

    private Control BuildBannerPanel()
    {
        var bannerPath = Path.Combine(AppContext.BaseDirectory, "Assets", "ELVARIASplash.png");
        var panel = new Panel
        {
            Width = 820,
            Height = 180,
            Margin = new Padding(0, 0, 0, 14),
            BackColor = Color.White
        };

        // Without the banner image, a text placeholder of the same size is shown instead, so the
        // layout does not shift.
        if (!File.Exists(bannerPath))
        {
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "DrataBex Desk install package",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(17, 38, 68)
            });
            return panel;
        }

        var pictureBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom
        };

        // The file stream is released as soon as this method returns, so the picture box gets a
        // copy that does not need it.
        using var stream = File.OpenRead(bannerPath);
        using var image = Image.FromStream(stream);
        pictureBox.Image = new Bitmap(image);
        panel.Controls.Add(pictureBox);
        return panel;
    }

    private GroupBox Section(string title, params Control[] controls)
    {
        // The bold font is set on the group so its caption is bold. The inner panel sets a regular
        // font, because child controls otherwise inherit the parent's font.
        var group = new GroupBox
        {
            Text = title,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14),
            Width = 820,
            BackColor = Color.White,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 14)
        };

        var content = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.White,
            Font = new Font(Font, FontStyle.Regular)
        };

        // Each control's margin is overwritten here, which gives every section the same spacing
        // whatever margin the caller set.
        foreach (var control in controls)
        {
            control.Margin = new Padding(0, 5, 10, 5);
            content.Controls.Add(control);
        }

        group.Controls.Add(content);
        return group;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // Items flow left to right and wrap at 760 pixels, so a row with too many fields drops
        // onto a second line instead of widening the section.
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Width = 760,
            Margin = new Padding(0)
        };

        foreach (var control in controls)
        {
            control.Margin = new Padding(0, 0, 12, 6);
            panel.Controls.Add(control);
        }

        return panel;
    }

    /// <summary>
    /// Stacks a caption above the control; the returned panel, not the control itself, is what gets
    /// placed in a row or section.
    /// </summary>
    private static Control Labeled(string label, Control control)
    {
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0)
        };

        panel.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            ForeColor = Color.FromArgb(58, 72, 89)
        });
        panel.Controls.Add(control);
        return panel;
    }

    private static void BrowseFolder(TextBox target)
    {
        // The dialog starts in the current folder when that text names an existing directory, and
        // in Program Files otherwise, for example when the field is empty or mistyped.
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = Directory.Exists(target.Text) ? target.Text : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            target.Text = dialog.SelectedPath;
        }
    }

    private void ImportSettings()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import Desktop settings",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
        };

        // Cancelling the dialog leaves every field as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The plan is built from the current fields first, so settings the file does not
            // contain keep what the user entered. The same plan object is then copied back into
            // the fields.
            var plan = BuildPlan();
            DesktopSettingsWriter.ApplyImportedSettings(plan, dialog.FileName);
            ApplyPlan(plan);
            AppendLog($"Imported settings from {dialog.FileName}");
        }
        catch (Exception ex)
        {
            // Any failure while reading or applying the file shows only its message; because
            // ApplyPlan is never reached, the fields stay unchanged.
            MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task InstallAsync()
    {
        // Disabling the button first stops a second click from starting another install while this
        // one awaits.
        _installButton.Enabled = false;
        _progressBar.Style = ProgressBarStyle.Marquee;
        _log.Clear();

        try
        {
            var plan = BuildPlan();
            // Progress<T> is created here on the UI thread, so its callback runs on that thread
            // and can update controls directly.
            var progress = new Progress<string>(message =>
            {
                _statusLabel.Text = message;
                AppendLog(message);
            });

            // No token is passed, so once started the workflow cannot be cancelled from this form.
            var result = await _workflow.ExecuteAsync(plan, progress, CancellationToken.None);
            // These summary lines are logged after all progress messages, marked so they stand
            // apart from the progress messages.
            foreach (var message in result.Messages)
            {
                AppendLog($"OK: {message}");
            }

            foreach (var warning in result.Warnings)
            {
                AppendLog($"Warning: {warning}");
            }

            // A successful upgrade closes the installer without the completion dialog, since the
            // plan launches the application after install.
            if (_existingInstallationDetected)
            {
                Close();
                return;
            }

            _statusLabel.Text = "Desktop install completed.";
            MessageBox.Show(this, "DrataBex Desk install completed.", "Install complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Install failed.";
            // The log records the full exception text, including its stack trace, while the dialog
            // below shows only the message.
            AppendLog("ERROR: " + ex);
            MessageBox.Show(this, ex.Message, "Install failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Close() above can dispose the form before this block runs, and touching its controls
            // then would throw.
            if (!IsDisposed)
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = 0;
                _installButton.Enabled = true;
                RefreshReadinessSummary();
            }
        }
    }

    private DesktopInstallPlan BuildPlan()
    {
        if (_maintenancePlan != null)
        {
            // Every run points the reused plan back at the installer's own folder and keeps
            // settings writing off. These values are written again on each call, so a later run
            // cannot change them.
            _maintenancePlan.PayloadRoot = AppContext.BaseDirectory;
            _maintenancePlan.WriteSettings = false;
            if (_existingInstallationDetected)
            {
                // An upgrade always relaunches the application. A reinstall keeps the launch
                // choice captured at detection time.
                _maintenancePlan.LaunchAfterInstall = true;
            }

            return _maintenancePlan;
        }

        return BuildPlanFromFields();
    }

    /// <summary>
    /// Text is trimmed so stray spaces do not end up in paths, names or URLs; the password is the
    /// one value kept exactly as typed.
    /// </summary>
    private DesktopInstallPlan BuildPlanFromFields()
    {
        return new DesktopInstallPlan
        {
            PayloadRoot = _payloadRoot.Text.Trim(),
            InstallRoot = _installRoot.Text.Trim(),
            InstallPrerequisites = _installPrerequisites.Checked,
            WriteSettings = _writeSettings.Checked,
            CreateStartMenuShortcut = _startMenuShortcut.Checked,
            CreateDesktopShortcut = _desktopShortcut.Checked,
            EnableAutoStart = _enableAutoStart.Checked,
            LaunchAfterInstall = _launchAfterInstall.Checked,
            PollingSeconds = (int)_pollingSeconds.Value,
            AutoPrintOnClose = _autoPrint.Checked,
            PrinterName = _printerName.Text.Trim(),
            ReportTimeZoneId = _reportTimeZoneId.Text.Trim(),
            DepartmentCode = _departmentCode.Text.Trim(),
            ExternalWebPageUrl = _externalWebPageUrl.Text.Trim(),
            KioskDisplayName = _displayName.Text.Trim(),
            KioskLocation = _location.Text.Trim(),
            KioskStationCode = _stationCode.Text.Trim(),
            KioskStationName = _stationName.Text.Trim(),
            KioskLoginAgency = _loginAgency.Text.Trim(),
            KioskLoginUserName = _loginUserName.Text.Trim(),
            KioskLoginPassword = _loginPassword.Text,
            KioskAllowedUrlFragment = _allowedUrlFragment.Text.Trim(),
            KioskReloadMinutes = (int)_reloadMinutes.Value,
            KioskMonitorIndex = Math.Max(0, _displaySelector.SelectedIndex),
            OpenExternalWebPageOnStartup = _openWebOnStartup.Checked
        };
    }

    private void DetectMaintenanceInstall()
    {
        // Built from the default fields before any UI exists, so the plan's executable and
        // settings paths reflect the default or passed-in install root.
        var candidatePlan = BuildPlanFromFields();
        _existingInstallationDetected = File.Exists(candidatePlan.ExistingExecutablePath);
        _existingSettingsDetected = File.Exists(candidatePlan.SettingsPath);
        // Neither file found: _maintenancePlan stays null and the full installer form is used.
        if (!_existingInstallationDetected && !_existingSettingsDetected)
        {
            return;
        }

        // Settings writing is turned off at once, so an existing settings file is never
        // overwritten by the default values in this plan.
        candidatePlan.WriteSettings = false;
        _maintenancePlan = candidatePlan;
        if (_existingInstallationDetected)
        {
            _existingVersion = FileVersionInfo.GetVersionInfo(candidatePlan.ExistingExecutablePath).ProductVersion;
        }

        // A settings file without an executable counts as a reinstall, and an existing executable
        // counts as an upgrade; the window is also made shorter because fewer sections are shown.
        Text = _existingInstallationDetected ? "DrataBex Desk Upgrade" : "DrataBex Desk Reinstall";
        _installButton.Text = _existingInstallationDetected ? "Upgrade Desktop" : "Reinstall Desktop";
        _statusLabel.Text = _existingInstallationDetected ? "Ready to upgrade DrataBex Desk." : "Ready to reinstall DrataBex Desk.";
        Height = 650;
        MinimumSize = new Size(880, 600);
    }

    private void ApplyPlan(DesktopInstallPlan plan)
    {
        _payloadRoot.Text = plan.PayloadRoot;
        _installRoot.Text = plan.InstallRoot;
        _installPrerequisites.Checked = plan.InstallPrerequisites;
        _writeSettings.Checked = plan.WriteSettings;
        _startMenuShortcut.Checked = plan.CreateStartMenuShortcut;
        _desktopShortcut.Checked = plan.CreateDesktopShortcut;
        _enableAutoStart.Checked = plan.EnableAutoStart;
        _launchAfterInstall.Checked = plan.LaunchAfterInstall;
        // NumericUpDown throws when given a value outside its range, so imported numbers are
        // clamped first: 0 becomes 1 and 7200 becomes 3600.
        _pollingSeconds.Value = Math.Clamp(plan.PollingSeconds, 1, 3600);
        _autoPrint.Checked = plan.AutoPrintOnClose;
        _printerName.Text = plan.PrinterName;
        _reportTimeZoneId.Text = plan.ReportTimeZoneId;
        _departmentCode.Text = plan.DepartmentCode;
        _externalWebPageUrl.Text = plan.ExternalWebPageUrl;
        _displayName.Text = plan.KioskDisplayName;
        _location.Text = plan.KioskLocation;
        _stationCode.Text = plan.KioskStationCode;
        _stationName.Text = plan.KioskStationName;
        _loginAgency.Text = plan.KioskLoginAgency;
        _loginUserName.Text = plan.KioskLoginUserName;
        _loginPassword.Text = plan.KioskLoginPassword;
        _allowedUrlFragment.Text = plan.KioskAllowedUrlFragment;
        _reloadMinutes.Value = Math.Clamp(plan.KioskReloadMinutes, 1, 1440);
        // With three monitors, an imported index of 5 becomes 2, and a negative index becomes 0.
        // With no monitors listed, the selection is cleared to -1, since any other index would
        // throw.
        _displaySelector.SelectedIndex = _displaySelector.Items.Count == 0 ? -1 : Math.Clamp(plan.KioskMonitorIndex, 0, _displaySelector.Items.Count - 1);
        _openWebOnStartup.Checked = plan.OpenExternalWebPageOnStartup;
        // The checkbox changes above already refresh the summary through their handlers, but this
        // final call also picks up the new install folder text.
        RefreshReadinessSummary();
    }

    private void LoadDisplays()
    {
        // Both lists are cleared first, so calling this again does not add duplicate entries.
        _displays.Clear();
        _displaySelector.Items.Clear();

        var monitors = Screen.AllScreens;
        for (var i = 0; i < monitors.Length; i++)
        {
            var screen = monitors[i];
            // Index records the position in Screen.AllScreens. Bounds is stored as
            // left,top,width,height; for example, a 1920x1080 screen at the origin gives
            // "0,0,1920,1080".
            var info = new DisplayInfoModel
            {
                Index = i,
                DeviceName = screen.DeviceName,
                Resolution = $"{screen.Bounds.Width}x{screen.Bounds.Height}",
                Primary = screen.Primary,
                Bounds = $"{screen.Bounds.Left},{screen.Bounds.Top},{screen.Bounds.Width},{screen.Bounds.Height}"
            };
            _displays.Add(info);
            _displaySelector.Items.Add(info);
        }

        // The first screen is preselected so the plan gets a valid monitor index without the user
        // choosing one.
        if (_displaySelector.Items.Count > 0)
        {
            _displaySelector.SelectedIndex = 0;
        }
    }

    private void RefreshReadinessSummary()
    {
        if (_maintenancePlan != null)
        {
            var action = _existingInstallationDetected ? "upgrade" : "reinstall";
            // Produces " version X" only when a version was read, so the sentence below still
            // reads correctly when the version is missing.
            var version = string.IsNullOrWhiteSpace(_existingVersion) ? string.Empty : $" version {_existingVersion}";
            var settingsMessage = _existingSettingsDetected
                ? $"All settings in {_maintenancePlan.SettingsPath} will be retained without changes."
                : "No existing current-user settings file was found; the installer will not create or replace one during this upgrade.";
            _readinessLabel.Text =
                $"Existing DrataBex Desk{version} detected for {action}.{Environment.NewLine}" +
                $"Application files in {_maintenancePlan.DesktopInstallDir} will be backed up and replaced.{Environment.NewLine}" +
                $"{settingsMessage}{Environment.NewLine}" +
                $"Existing shortcuts will open DrataBex Desk, retaining the Windows autostart preference.";
            return;
        }

        // In the full form this path is built here from the local application data folder, not
        // taken from a plan, because no plan exists until install time.
        var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVARIA", "IAR.Desktop", "settings.json");
        var settingsState = _writeSettings.Checked ? $"Settings will be written to {settingsPath}." : "Desktop settings will not be changed.";
        var prerequisiteState = _installPrerequisites.Checked ? "Prerequisites will be checked/installed." : "Prerequisite installation is disabled.";
        var autostartState = _enableAutoStart.Checked ? "Current-user Windows autostart will be enabled." : "Current-user Windows autostart will be disabled.";
        // The install folder text is shown as typed, before trimming. Only the three checkbox
        // handlers call this method, so edits to the folder field appear only after the next
        // refresh.
        _readinessLabel.Text =
            $"{prerequisiteState}{Environment.NewLine}" +
            $"Desktop files will be copied to {_installRoot.Text}.{Environment.NewLine}" +
            $"{settingsState}{Environment.NewLine}" +
            $"{autostartState}";
    }

    private void AppendLog(string message)
    {
        // Each entry is stamped with the local time in 24-hour form, for example "[14:05:09]
        // Copying files".
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }
}
