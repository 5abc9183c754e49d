/*
 * A modal settings dialog over the AppSettings, licence service and autostart service it is given.
 * The licence buttons call the service directly and redraw the status line whatever the outcome.
 * Save validates the display page address, writes AppSettings, then sets autostart, and closes
 * only if all of that succeeded. Cancel discards edits to the address and the checkbox, but
 * licence actions already taken stay in effect.
 */
using DrataBex.Desk.Services;

namespace DrataBex.Desk;

/// <summary>
/// Desktop settings: the licence of this machine (activate, refresh its status, deactivate), the
/// station display's page address, and Start with Windows. Save writes the settings file; the
/// licence buttons act at once.
/// </summary>
internal sealed class SettingsForm : Form
{
    private readonly AppSettings _settings;
    private readonly DesktopLicenseService _license;
    private readonly WindowsAutoStartService _autoStart;
    /// <summary>
    /// Masked, and cleared after every successful licence action.
    /// </summary>
    private readonly TextBox _licenseKey = new() { UseSystemPasswordChar = true };
    private readonly Label _licenseState = DesktopTheme.Label("", 10, color: DesktopTheme.Muted);
    private readonly TextBox _pageUrl = new();
    private readonly CheckBox _startWithWindows = new() { Text = "Start with Windows for the current user", Dock = DockStyle.Fill };
    private readonly Label _error = DesktopTheme.Label("", 10, color: DesktopTheme.Red);

    public SettingsForm(AppSettings settings, DesktopLicenseService license, WindowsAutoStartService autoStart)
    {
        _settings = settings;
        _license = license;
        _autoStart = autoStart;
        Text = "Settings";
        ClientSize = new Size(620, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = DesktopTheme.Font(10.5f);
        BackColor = DesktopTheme.Canvas;
        _pageUrl.Text = settings.ExternalWebPageUrl;
        // Read from the autostart service, so the box starts at the current state rather than a
        // stored preference.
        _startWithWindows.Checked = autoStart.IsEnabled();

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 2, RowCount = 8 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
        // Eight fixed heights for the rows: licence heading, key, status, display heading, URL,
        // checkbox, error and buttons.
        foreach (var height in new[] { 34, 74, 56, 34, 74, 40, 50, 52 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(DesktopTheme.Label("License", 13, true), 0, 0);
        layout.Controls.Add(DesktopTheme.Field("License key", _licenseKey), 0, 1);
        var licenseButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 26, 0, 0) };
        Button activate = new() { Text = "Activate", Width = 92 }, refresh = new() { Text = "Refresh", Width = 86 }, deactivate = new() { Text = "Deactivate", Width = 104 };
        DesktopTheme.Button(activate, true); DesktopTheme.Button(refresh, false); DesktopTheme.Button(deactivate, false);
        licenseButtons.Controls.AddRange([activate, refresh, deactivate]);
        layout.Controls.Add(licenseButtons, 1, 1);
        layout.Controls.Add(_licenseState, 0, 2); layout.SetColumnSpan(_licenseState, 2);
        layout.Controls.Add(DesktopTheme.Label("Station display", 13, true), 0, 3);
        // Field returns a container, which is fetched back from cell 0,4 so it can span both
        // columns.
        layout.Controls.Add(DesktopTheme.Field("Display page URL", _pageUrl), 0, 4); layout.SetColumnSpan(layout.GetControlFromPosition(0, 4)!, 2);
        layout.Controls.Add(_startWithWindows, 0, 5); layout.SetColumnSpan(_startWithWindows, 2);
        layout.Controls.Add(_error, 0, 6); layout.SetColumnSpan(_error, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button save = new() { Text = "Save", Width = 100 }, cancel = new() { Text = "Cancel", Width = 100, DialogResult = DialogResult.Cancel };
        DesktopTheme.Button(save, true); DesktopTheme.Button(cancel, false);
        buttons.Controls.AddRange([save, cancel]);
        layout.Controls.Add(buttons, 0, 7); layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        AcceptButton = save; CancelButton = cancel;

        // These async handlers rely on LicenseActionAsync catching every exception, so none
        // escapes to the UI thread.
        activate.Click += async (_, _) => await LicenseActionAsync(async () => await _license.ActivateAsync(_licenseKey.Text));
        refresh.Click += async (_, _) => await LicenseActionAsync(() => _license.RefreshAsync());
        deactivate.Click += async (_, _) => await LicenseActionAsync(() => _license.DeactivateAsync());
        save.Click += (_, _) => Save();
        // Draws the first status line from whatever Status the given service already holds.
        ShowLicenseState(null);
    }

    private async Task LicenseActionAsync(Func<Task> action)
    {
        UseWaitCursor = true;
        try
        {
            await action();
            // The key box is cleared after refresh and deactivate as well, not only after
            // activation.
            _licenseKey.Clear();
            ShowLicenseState(null);
        }
        catch (Exception exception)
        {
            // The error text is put in front of the current state, e.g. "The license service
            // refused the request (403). Activated on this machine."
            ShowLicenseState(exception.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void ShowLicenseState(string? refusal)
    {
        var status = _license.Status;
        // Customer X, term Annual, state Active, read-only, with a paid-through date gives "X:
        // Annual licence, Active, read-only, paid through" and the local short date. Without a
        // Status, the text falls back to whether the activation file exists.
        var state = status is not null
            ? $"{status.CustomerName}: {status.TermType} licence, {status.State}{(status.ReadOnly ? ", read-only" : "")}{(status.PaidThroughUtc is { } paid ? $", paid through {paid.ToLocalTime():d}" : "")}."
            : _license.IsActivated ? "Activated on this machine." : "Not activated. Enter the license key and choose Activate.";
        _licenseState.Text = refusal is null ? state : $"{refusal} {state}";
    }

    private void Save()
    {
        // A blank address means the station has no display.
        var url = string.Empty;
        // TryNormalizeUrl gives either the address to store or an error text; a blank box skips
        // it, so an empty string is stored.
        if (!string.IsNullOrWhiteSpace(_pageUrl.Text) && !ExternalWebForm.TryNormalizeUrl(_pageUrl.Text, out url, out var error))
        {
            _error.Text = error;
            _pageUrl.Focus();
            return;
        }

        try
        {
            // The shared settings object is changed before saving, so it holds the new address
            // even if Save then throws and the dialog stays open.
            _settings.ExternalWebPageUrl = url;
            _settings.Save();
            // Autostart is set after the file is saved; if it throws, the settings are already
            // written and the dialog stays open showing the message.
            _autoStart.SetEnabled(_startWithWindows.Checked);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            _error.Text = exception.Message;
        }
    }
}
