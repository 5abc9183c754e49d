/*
 * Shows the incident grid and runs the desk's work from it. MainForm polls the API on a timer and
 * rebuilds IncidentGridRow objects from the items, giving one row per call to incidents with
 * several case numbers. It rings for newly open rows and may print rows that closed since the last
 * refresh. Toolbar actions reach the selected row through WithSelectedRow and Guard. A second
 * timer checks in, takes managed settings and can start an update. ExternalWebForm is the station
 * display, a borderless WebView2 window that fills a login form when one appears and reloads from
 * a watchdog loop.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Text.Json;
using System.Threading;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using DrataBex.Contracts.Incidents;
using DrataBex.Desk.Services;
using Timer = System.Windows.Forms.Timer;
using FormSaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace DrataBex.Desk;

/// <summary>
/// The desk program's main window: the incident list, open incidents first, refreshed every
/// PollingSeconds, with a status line that tells when it last refreshed or why it failed.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Shared settings object: CheckInAsync overwrites its managed fields in place and saves it,
    /// and the poll timer and station display are then brought in line with it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly DrataBexApiClient _api;
    /// <summary>
    /// Read-only grid with single full-row selection, so CurrentRow is the one selected incident
    /// that SelectedRow reads.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        ReadOnly = true,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        RowHeadersVisible = false,
        BackgroundColor = DesktopTheme.Canvas,
        BorderStyle = BorderStyle.None,
        AccessibleName = "Incidents"
    };
    private readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4) };
    /// <summary>
    /// Spring lets the label take the strip's free width; refresh, save and print results are all
    /// written here.
    /// </summary>
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Interval is set in the constructor and set again after managed settings change.
    /// </summary>
    private readonly Timer _pollTimer = new();
    /// <summary>
    /// 5 × 60 × 1000 = 300000 ms, so check-ins repeat every five minutes.
    /// </summary>
    private readonly Timer _checkInTimer = new() { Interval = 5 * 60 * 1000 };
    /// <summary>
    /// Update request ids already acted on in this run; a repeat of the same id from a later
    /// check-in is ignored.
    /// </summary>
    private readonly HashSet<string> _updateRequests = [];
    /// <summary>
    /// The last station display window created, possibly closed and disposed since, which is why
    /// the code reads StationDisplay instead.
    /// </summary>
    private ExternalWebForm? _display;
    /// <summary>
    /// Open rows seen so far, by incident and call. Null until the first successful refresh, so the
    /// incidents already open at start do not ring.
    /// </summary>
    private HashSet<(long IncidentId, long? CallId)>? _knownOpen;
    /// <summary>Rows open at the previous refresh, to see which have closed since.</summary>
    private HashSet<(long IncidentId, long? CallId)> _openBefore = [];
    /// <summary>
    /// Keys printed automatically so far; each key is auto-printed at most once per run, even if it
    /// reopens and closes again.
    /// </summary>
    private readonly HashSet<(long IncidentId, long? CallId)> _autoPrinted = [];
    /// <summary>
    /// Replaced as a whole on each successful refresh; the cell formatting, link click and
    /// SelectedRow code index it by grid row index.
    /// </summary>
    private List<IncidentGridRow> _rows = [];
    /// <summary>
    /// Set while a refresh runs. The awaits inside let another tick or the Refresh button come in,
    /// and this flag makes them return at once.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// Builds the grid and toolbar; polling and check-ins start only once the window is shown.
    /// </summary>
    public MainForm(AppSettings settings, DrataBexApiClient api)
    {
        _settings = settings;
        _api = api;
        Text = "DrataBex Desk";
        Size = new Size(1280, 760);
        MinimumSize = new Size(900, 500);
        StartPosition = FormStartPosition.CenterScreen;
        Font = DesktopTheme.Font(9.5f);
        BackColor = DesktopTheme.Canvas;

        // Case and time, and type and address, are two lines in one cell.
        _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // 44-pixel rows leave room for the two wrapped text lines that some cells hold.
        _grid.RowTemplate.Height = 44;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 228, 245);
        _grid.DefaultCellStyle.SelectionForeColor = DesktopTheme.Navy;
        _grid.ColumnHeadersDefaultCellStyle.Font = DesktopTheme.Font(9.5f, true);
        _grid.Columns.AddRange(
            Column(nameof(IncidentGridRow.CaseReceived), "Case / Received", 150),
            Column(nameof(IncidentGridRow.IncidentAddress), "Type / Address", 300),
            Column(nameof(IncidentGridRow.Priority), "Priority", 80),
            Column(nameof(IncidentGridRow.Status), "Status", 90),
            Column(nameof(IncidentGridRow.Department), "Department", 140),
            Column(nameof(IncidentGridRow.LatestEvent), "Latest event", 130),
            Column(nameof(IncidentGridRow.Closed), "Closed", 130),
            Column(nameof(IncidentGridRow.CloseReportState), "Close report", 110),
            new DataGridViewLinkColumn { DataPropertyName = nameof(IncidentGridRow.CloseReportAction), HeaderText = "Action", Width = 140 });
        // RowIndex -1 is the header row, and the upper bound keeps an index past the end of _rows
        // from throwing.
        _grid.CellFormatting += (_, e) =>
        {
            // Closed incidents are greyed, so the open ones stand out.
            if (e.RowIndex >= 0 && e.RowIndex < _rows.Count && !_rows[e.RowIndex].IsOpen) e.CellStyle.ForeColor = DesktopTheme.Muted;
        };

        AddAction("Refresh", RefreshIncidentsAsync);
        _toolbar.Items.Add(new ToolStripSeparator());
        AddAction("Import incident JSON", ImportIncidentAsync);
        AddAction("Members", () => WithSelectedRow(EditMembersAsync));
        AddAction("Enter Call Details", () => WithSelectedRow(EnterCallDetailsAsync));
        AddAction("NERIS", () => WithSelectedRow(EditNerisAsync));
        // false builds "Incident report" and true builds "Close report". Each menu gets one item
        // per ReportPrintAction value, with SavePdf shown as "Save PDF". closeReport and action
        // are fresh per iteration, so each item keeps its own pair.
        foreach (var closeReport in new[] { false, true })
        {
            var menu = new ToolStripDropDownButton(closeReport ? "Close report" : "Incident report");
            foreach (var action in Enum.GetValues(typeof(ReportPrintAction)).Cast<ReportPrintAction>())
            {
                menu.DropDownItems.Add(action == ReportPrintAction.SavePdf ? "Save PDF" : action.ToString(), null,
                    async (_, _) => await WithSelectedRow(row => RunReportAsync(row, closeReport, action)));
            }

            _toolbar.Items.Add(menu);
        }

        // These items do nothing while no display is open, because WithDisplay skips a missing or
        // disposed window.
        var display = new ToolStripDropDownButton("Station display");
        display.DropDownItems.Add("Open", null, (_, _) => OpenStationDisplay());
        display.DropDownItems.Add("Reload", null, async (_, _) => await WithDisplay(d => d.ReloadAsync()));
        display.DropDownItems.Add("Relogin", null, async (_, _) => await WithDisplay(d => d.ReloginAsync()));
        display.DropDownItems.Add("Clear session and relogin", null, async (_, _) => await WithDisplay(d => d.ClearSessionAndReloginAsync()));
        _toolbar.Items.Add(display);
        var settingsButton = new ToolStripButton("Settings");
        settingsButton.Click += (_, _) => OpenSettings();
        _toolbar.Items.Add(settingsButton);

        // Opens call details only for clicks on the link column and only where CanEnterCallDetails
        // is true; on other rows that cell shows empty text.
        _grid.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex >= 0 && e.RowIndex < _rows.Count && _grid.Columns[e.ColumnIndex] is DataGridViewLinkColumn && _rows[e.RowIndex].CanEnterCallDetails)
            {
                await EnterCallDetailsAsync(_rows[e.RowIndex]);
            }
        };

        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        // The fill-docked grid is added first because docking starts from the last-added control,
        // so the status strip and toolbar take their edges before the grid fills what is left.
        Controls.Add(_grid);
        Controls.Add(_toolbar);
        Controls.Add(statusStrip);

        // For example, PollingSeconds 30 gives 30000 ms, while 0 or a negative value gives the
        // 1000 ms floor.
        _pollTimer.Interval = Math.Max(1, _settings.PollingSeconds) * 1000;
        _pollTimer.Tick += async (_, _) => await RefreshIncidentsAsync();
        _checkInTimer.Tick += async (_, _) => await CheckInAsync();
        // The first refresh runs before the poll timer starts, so the first tick comes a full
        // interval after it. The check-in timer starts only after the first check-in, so the next
        // one follows five minutes later.
        Shown += async (_, _) =>
        {
            if (_settings.OpenExternalWebPageOnStartup) OpenStationDisplay();
            await RefreshIncidentsAsync();
            _pollTimer.Start();
            await CheckInAsync();
            _checkInTimer.Start();
        };
        // Both timers are disposed with the window, so no tick runs against a closed form.
        FormClosed += (_, _) =>
        {
            _pollTimer.Dispose();
            _checkInTimer.Dispose();
        };
    }

    /// <summary>
    /// Null when no display was opened or after its window was closed and disposed, so callers
    /// either reopen it or skip it.
    /// </summary>
    internal ExternalWebForm? StationDisplay => _display is { IsDisposed: false } ? _display : null;

    /// <summary>
    /// Opens the station display on its monitor, or brings the open one forward.
    /// </summary>
    internal void OpenStationDisplay()
    {
        // Keeps a single display: a live one is only activated.
        if (StationDisplay is { } open)
        {
            open.Activate();
            return;
        }

        // The WebView2 profile lives in a StationDisplay folder beside the settings file, so the
        // page's cookies and storage stay between runs.
        _display = new ExternalWebForm(_settings, Path.Combine(Path.GetDirectoryName(AppSettings.DefaultPath)!, "StationDisplay"));
        _display.Show();
    }

    /// <summary>
    /// Without an open display the action is skipped; failures are shown under the "Station
    /// display" title.
    /// </summary>
    private Task WithDisplay(Func<ExternalWebForm, Task> action) =>
        StationDisplay is { } display ? Guard("Station display", () => action(display)) : Task.CompletedTask;

    private void OpenSettings()
    {
        // The license service and dialog are disposed when it ends. On OK the open display gets
        // the edited settings, because it takes new settings only through ApplySettings.
        using var license = new DesktopLicenseService();
        using var form = new SettingsForm(_settings, license, new WindowsAutoStartService());
        if (form.ShowDialog(this) == DialogResult.OK) StationDisplay?.ApplySettings(_settings);
    }

    /// <summary>
    /// Starts a process; the updater is started through this, so that it can be watched.
    /// </summary>
    internal Action<ProcessStartInfo> StartUpdater { get; set; } = startInfo =>
    {
        // Disposing releases only the Process handle and leaves the updater running. The desk then
        // exits, and the updater gets this process id in its arguments.
        Process.Start(startInfo)?.Dispose();
        Application.Exit();
    };

    /// <summary>
    /// Reports this installation, applies newer managed settings and, when the answer asks for an
    /// update, downloads it and hands it to the updater. A failed check-in waits for the next one.
    /// </summary>
    internal async Task CheckInAsync()
    {
        try
        {
            // The id is made once as a 32-digit hex GUID ("N" format) and saved, so later
            // check-ins and update reports carry the same id.
            if (string.IsNullOrEmpty(_settings.DeviceId))
            {
                _settings.DeviceId = Guid.NewGuid().ToString("N");
                _settings.Save();
            }

            // Sends the device id, machine name, assembly version and the managed settings version
            // applied last.
            var control = await _api.CheckInAsync(new DesktopCheckIn(_settings.DeviceId, Environment.MachineName, Version, _settings.ManagedSettingsVersion));
            // Any difference in version, not only a higher one, replaces the five managed fields.
            // The new version is stored so the same settings are not applied again on the next
            // check-in.
            if (control.SettingsVersion != _settings.ManagedSettingsVersion)
            {
                _settings.PollingSeconds = control.Settings.PollingSeconds;
                _settings.AutoPrintOnClose = control.Settings.AutoPrintOnClose;
                _settings.PrinterName = control.Settings.PrinterName;
                _settings.ReportTimeZoneId = control.Settings.ReportTimeZoneId;
                _settings.KioskReloadMinutes = control.Settings.KioskReloadMinutes;
                _settings.ManagedSettingsVersion = control.SettingsVersion;
                _settings.Save();
                // Recomputed with the same one-second floor, since the timer otherwise keeps the
                // value set in the constructor.
                _pollTimer.Interval = Math.Max(1, _settings.PollingSeconds) * 1000;
                StationDisplay?.ApplySettings(_settings);
            }

            // HashSet.Add returns false for an id already seen, so a request that later check-ins
            // repeat starts at most one update attempt per run, even when that attempt failed.
            if (control.UpdateRequestId is { } requestId && _updateRequests.Add(requestId))
            {
                await UpdateAsync(requestId);
            }
        }
        catch (Exception)
        {
            // The next check-in tries again.
        }
    }

    /// <summary>
    /// The reported version is the assembly's own version number.
    /// </summary>
    private static string Version => typeof(MainForm).Assembly.GetName().Version!.ToString();

    private async Task UpdateAsync(string requestId)
    {
        try
        {
            // A null manifest becomes an exception, which the catch reports as Failed with this
            // message.
            var manifest = await _api.GetDesktopUpdateManifestAsync()
                ?? throw new InvalidOperationException("No desktop update is on offer.");
            // A new GUID-named folder under the temp path for each attempt, so files from an
            // earlier attempt are never reused.
            var folder = Path.Combine(Path.GetTempPath(), "DrataBex.Desk", "Update-" + Guid.NewGuid().ToString("N"));
            var package = Path.Combine(folder, $"DrataBex.Desk-{manifest.Version}.zip");
            await _api.DownloadDesktopUpdateFileAsync(manifest.PackageUrl, package);
            // The updater runs from a copy outside the install folder, which it replaces.
            var installFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Copies every DLL of the install folder plus each file whose name begins with the
            // updater's exe name, the exe itself included.
            foreach (var file in Directory.GetFiles(installFolder, "*.dll").Concat(Directory.GetFiles(installFolder, "DrataBex.Desk.Updater.exe*")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: true);
            }

            var updater = Path.Combine(folder, "DrataBex.Desk.Updater.exe");
            // A missing updater stops here, before any Started report is sent.
            if (!File.Exists(updater)) throw new FileNotFoundException("The updater is not in the install folder.", updater);
            // Started is reported before launch because the default StartUpdater ends the desk
            // right after starting the process.
            await _api.ReportManagedUpdateAsync(_settings.DeviceId, new DesktopUpdateAck(requestId, "Started", $"Updating to {manifest.Version}."));
            // Passes this process id, the install folder, the package path, the manifest's
            // expected SHA-256, the target version and a relaunch flag; the paths and version are
            // quoted so spaces survive.
            StartUpdater(new ProcessStartInfo
            {
                FileName = updater,
                WorkingDirectory = folder,
                UseShellExecute = true,
                Arguments = $"--process-id {Process.GetCurrentProcess().Id} --install-directory \"{installFolder}\" --package-path \"{package}\" " +
                    $"--expected-sha256 {manifest.Sha256} --target-version \"{manifest.Version}\" --launch-after-update"
            });
        }
        catch (Exception exception)
        {
            // Any failure above, including the download or the file copies, is reported as Failed.
            // An exception from this report itself reaches CheckInAsync's catch.
            await _api.ReportManagedUpdateAsync(_settings.DeviceId, new DesktopUpdateAck(requestId, "Failed", exception.Message));
        }
    }

    internal IReadOnlyList<IncidentGridRow> Rows => _rows;

    /// <summary>
    /// Null when there is no current row or its index lies outside _rows.
    /// </summary>
    internal IncidentGridRow? SelectedRow => _grid.CurrentRow?.Index is int index && index < _rows.Count ? _rows[index] : null;

    internal string StatusText => _status.Text;

    /// <summary>
    /// NotSortable keeps the grid in _rows order, which the index-based lookups into _rows depend
    /// on.
    /// </summary>
    private static DataGridViewTextBoxColumn Column(string property, string header, int width) =>
        new() { DataPropertyName = property, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };

    /// <summary>
    /// Reloads the list in the API client's order and keeps the selected row. A refresh that is
    /// still running makes the next tick skip.
    /// </summary>
    internal async Task RefreshIncidentsAsync()
    {
        // A skipped call returns without touching the grid or the status line.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var incidents = await _api.GetAllIncidentsAsync();
            // The selected key is read from the old rows before they are replaced, so the same row
            // can be selected again afterwards.
            var selected = SelectedRow?.Key;
            // An incident listed without a call but with several case numbers shows one row per call,
            // read from the incident's calls.
            var rows = new List<IncidentGridRow>();
            foreach (var row in incidents.Select(IncidentGridRow.FromIncident))
            {
                // A row that already has a call id, or an incident with at most one case number,
                // stays a single row. For example, an incident with no call and two case numbers
                // goes on to the calls request.
                if (row.CallId is not null || row.Incident.IncidentCaseNumbers.Length <= 1)
                {
                    rows.Add(row);
                    continue;
                }

                // One extra GET per such incident, run one after another. Each returned call
                // becomes a row through ForCall with that call's case number; an empty call list
                // leaves the incident with no row.
                var calls = (JsonElement)await _api.WorkspaceRequestAsync(row.Id, $"/workspace/incidents/{row.Id}/calls", "GET", null);
                rows.AddRange(calls.Deserialize<IncidentCallDto[]>(DrataBexApiClient.JsonOptions)!.Select(call => row.ForCall(call.CallId, call.CaseNumber)));
            }

            // Rows are swapped in only after every request has succeeded, so a failure part way
            // through leaves the previous list on screen.
            _rows = rows;
            _grid.DataSource = _rows;
            // Keys match on both incident id and call id. When the old row is gone, nothing is
            // selected here and the grid keeps its default current cell.
            var index = _rows.FindIndex(row => row.Key == selected);
            if (index >= 0) _grid.CurrentCell = _grid.Rows[index].Cells[0];

            var open = _rows.Where(row => row.IsOpen).Select(row => row.Key).ToHashSet();
            if (_knownOpen is not null && open.Any(key => !_knownOpen.Contains(key)))
            {
                SystemSounds.Exclamation.Play();
            }

            // Keys only accumulate. For example, a first refresh with A and B open plays no sound
            // and records {A, B}. A next refresh with B and C open plays the sound for C and
            // records {A, B, C}. A later reopening of A stays silent.
            _knownOpen = [.. _knownOpen ?? [], .. open];
            // On the first refresh _openBefore is empty, so nothing counts as closed; rows that
            // left the list entirely are not counted either.
            var closedSince = _rows.Where(row => !row.IsOpen && _openBefore.Contains(row.Key)).ToArray();
            _openBefore = open;
            _status.Text = $"Updated {DateTime.Now:HH:mm:ss} · {open.Count} open, {_rows.Count - open.Count} closed";
            // Prints the incident report, not the close report. _autoPrinted.Add runs as the loop
            // reads each row, so a key is marked before its print and a failed print is not
            // retried. Guard shows print failures, and _refreshing stays set meanwhile, so ticks
            // skip.
            if (_settings.AutoPrintOnClose)
            {
                foreach (var row in closedSince.Where(row => _autoPrinted.Add(row.Key)))
                {
                    await RunReportAsync(row, closeReport: false, ReportPrintAction.Print);
                }
            }
        }
        catch (Exception exception)
        {
            // The grid keeps the rows of the last successful refresh; only the status line reports
            // the failure.
            _status.Text = $"Refresh failed at {DateTime.Now:HH:mm:ss}: {exception.Message}";
        }
        finally
        {
            // Cleared even after a failure, so the next tick or click can refresh again.
            _refreshing = false;
        }
    }
    /// <summary>
    /// Each click awaits its action. Row actions wrap their work in Guard, so their failures appear
    /// as message boxes.
    /// </summary>
    private void AddAction(string text, Func<Task> action)
    {
        var button = new ToolStripButton(text);
        button.Click += async (_, _) => await action();
        _toolbar.Items.Add(button);
    }

    /// <summary>
    /// With no selected row the user gets an information box and the action never runs.
    /// </summary>
    private Task WithSelectedRow(Func<IncidentGridRow, Task> action)
    {
        if (SelectedRow is { } row) return action(row);
        MessageBox.Show(this, "Select an incident first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs one incident action; a failure is shown and leaves the list as it was.
    /// </summary>
    private async Task Guard(string failure, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, failure, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The list refreshes only when the import dialog ends with OK.
    /// </summary>
    internal async Task ImportIncidentAsync()
    {
        using var form = new IncidentImportForm(_api);
        if (form.ShowDialog(this) == DialogResult.OK) await RefreshIncidentsAsync();
    }

    /// <summary>
    /// Attendance loads before the dialog opens; a load failure shows "Members unavailable" and no
    /// dialog appears.
    /// </summary>
    internal Task EditMembersAsync(IncidentGridRow row) => Guard("Members unavailable", async () =>
    {
        var attendance = await _api.GetAttendanceAsync(row.Id);
        using var form = new IncidentMembersForm(_api, row.Id, row.Cases, attendance);
        form.ShowDialog(this);
    });

    /// <summary>
    /// The preparation data and the type list load one after the other, both before the dialog
    /// opens.
    /// </summary>
    internal Task EditNerisAsync(IncidentGridRow row) => Guard("NERIS unavailable", async () =>
    {
        var preparation = await _api.GetNerisPreparationAsync(row.Id);
        var types = await _api.GetNerisIncidentTypesAsync();
        using var form = new CloseReportNerisForm(_api, row.Id, preparation, types);
        form.ShowDialog(this);
    });

    /// <summary>
    /// The call details are edited in the attendance dialog, checked, signed by a member and saved
    /// with the loaded revision. A refused check, a cancelled sign-in or a failed save returns to
    /// the dialog with the edits in place.
    /// </summary>
    internal Task EnterCallDetailsAsync(IncidentGridRow row) => Guard("Call details unavailable", async () =>
    {
        // Loads the report for the incident and this row's call id, which is null for an
        // incident-level row.
        var loaded = await _api.GetCloseReportAsync(row.Id, row.CallId);
        var report = loaded.Report;
        // Missing assigned apparatus becomes an empty array.
        var units = loaded.AssignedApparatus ?? [];
        // Notes are keyed by unit identifier without regard to case; when an identifier repeats,
        // its first note is kept.
        var notes = report.Apparatus.GroupBy(a => a.Identifier, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Note, StringComparer.OrdinalIgnoreCase);
        var members = loaded.Members;
        // Each pass builds a new dialog from the previous pass's members, units, personnel and
        // notes, so a refused check or failed save keeps the edits.
        while (true)
        {
            using var dialog = new CloseReportAttendanceDialog(_api, members, units, report.Personnel, notes);
            // Cancelling leaves without saving or refreshing.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            (members, units, notes) = ([.. dialog.Members], dialog.Units, dialog.Notes.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase));
            report.Personnel = dialog.Personnel;
            // ReportApparatus reads report.Apparatus before this line replaces it, so units held
            // on the previous pass stay and keep their assignment.
            report.Apparatus = ReportApparatus(report, units, notes);
            OfficerAttendance.AssignSingleAttendees(report, units);
            // Validate returns a message or null; a message is shown and the loop opens the dialog
            // again.
            if (ApparatusAttendance.Validate(report, units) is { } problem)
            {
                MessageBox.Show(this, problem, "Check the attendance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }

            try
            {
                // A cancelled sign-in returns null and goes back to the dialog without saving.
                if (await SignInAsync(row.Id) is not { } member) continue;
                // The revision read at load time is sent on every attempt.
                await _api.SaveCloseReportAsync(row.Id, new CloseReportSaveRequest(report, loaded.Revision, null, member.Isn, member.Proof), row.CallId);
                break;
            }
            catch (Exception exception)
            {
                // Sign-in errors, such as a refused member, land here as well and also reopen the
                // dialog.
                MessageBox.Show(this, exception.Message, "Call details were not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Runs only after a successful save, through the break above.
        await RefreshIncidentsAsync();
    });

    /// <summary>
    /// The report keeps the units that someone rides, that carry a note, or that it held before.
    /// </summary>
    internal static CloseReportApparatus[] ReportApparatus(CloseReportData report, AssignedApparatusDto[] units, IReadOnlyDictionary<string, string> notes) =>
    [
        .. units.Where(u => report.Personnel.Any(p => p.Assignment == "Equipment" && string.Equals(p.Value, u.Identifier, StringComparison.OrdinalIgnoreCase))
                || notes.TryGetValue(u.Identifier, out var note) && note.Length > 0
                || report.Apparatus.Any(a => string.Equals(a.Identifier, u.Identifier, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(u => u.Identifier, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Select(u => new CloseReportApparatus(u.Identifier, u.SeatCount, notes.TryGetValue(u.Identifier, out var note) ? note : "",
                report.Apparatus.FirstOrDefault(a => string.Equals(a.Identifier, u.Identifier, StringComparison.OrdinalIgnoreCase))?.Assignment))
    ];

    /// <summary>
    /// Asks for an ISN and PIN; a member still on the first PIN sets a new one through the same
    /// sign-in. Null when the member cancels.
    /// </summary>
    private async Task<MemberSignInResult?> SignInAsync(long incidentId)
    {
        // A cancelled prompt or blank input yields null, which the caller treats as a cancelled
        // sign-in.
        if (PromptSignIn() is not var (isn, pin)) return null;
        var result = await _api.AuthenticateMemberAsync(incidentId, new MemberSignInRequest(isn, pin));
        // The PIN change form's callback sends the same ISN and first PIN together with the new
        // PIN and its confirmation; the Identity it holds after OK replaces result.
        if (result.Status == "PinChangeRequired")
        {
            using var change = new MemberPinChangeForm((newPin, confirmPin) =>
                _api.AuthenticateMemberAsync(incidentId, new MemberSignInRequest(isn, pin, null, newPin, confirmPin)));
            if (change.ShowDialog(this) != DialogResult.OK) return null;
            result = change.Identity!;
        }

        // Any status other than "Authenticated", or a missing Proof, throws. The returned Isn
        // falls back to the ISN the member typed.
        return result.Status == "Authenticated" && result.Proof is not null
            ? result with { Isn = result.Isn ?? isn }
            : throw new InvalidOperationException("The member could not be signed in.");
    }

    private (string Isn, string Pin)? PromptSignIn()
    {
        // A plain dialog built on each call and disposed at the end; the text boxes are read after
        // ShowDialog returns.
        using var form = new Form { Text = "Sign the call details", ClientSize = new Size(420, 260), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, Font = DesktopTheme.Font(10.5f), BackColor = DesktopTheme.Canvas };
        // ISN allows up to 32 characters and PIN up to 12, and the PIN is masked.
        TextBox isn = new() { MaxLength = 32 }, pin = new() { MaxLength = 12, UseSystemPasswordChar = true };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
        // Fixed row heights of 74, 74 and 56 pixels for the two fields and the buttons.
        foreach (var height in new[] { 74, 74, 56 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(DesktopTheme.Field("ISN *", isn), 0, 0);
        layout.Controls.Add(DesktopTheme.Field("PIN *", pin), 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "Sign in", Width = 112, DialogResult = DialogResult.OK }, cancel = new() { Text = "Cancel", Width = 100, DialogResult = DialogResult.Cancel };
        DesktopTheme.Button(ok, true); DesktopTheme.Button(cancel, false);
        buttons.Controls.AddRange([ok, cancel]);
        layout.Controls.Add(buttons, 0, 2);
        form.Controls.Add(layout);
        // Enter signs in and Escape cancels.
        form.AcceptButton = ok; form.CancelButton = cancel;
        // ISN is trimmed, the PIN is not. Pressing Sign in with a blank ISN or empty PIN gives the
        // same null as Cancel.
        return form.ShowDialog(this) == DialogResult.OK && isn.Text.Trim().Length > 0 && pin.Text.Length > 0 ? (isn.Text.Trim(), pin.Text) : null;
    }

    /// <summary>
    /// Downloads the incident report or the close report, then previews, saves or prints it.
    /// </summary>
    internal Task RunReportAsync(IncidentGridRow row, bool closeReport, ReportPrintAction action) => Guard("Report unavailable", async () =>
    {
        // Both downloads pass the report time zone and the row's call id; the incident report also
        // passes the department code.
        var report = closeReport
            ? await _api.DownloadCloseReportPdfAsync(row.Id, _settings.ReportTimeZoneId, callId: row.CallId)
            : await _api.DownloadIncidentReportPdfAsync(row.Id, _settings.DepartmentCode, _settings.ReportTimeZoneId, callId: row.CallId);
        switch (action)
        {
            case ReportPrintAction.Preview:
                PreviewPdf(report);
                break;
            case ReportPrintAction.SavePdf:
                using (var dialog = new FormSaveFileDialog { FileName = report.FileName, Filter = "PDF files (*.pdf)|*.pdf", DefaultExt = "pdf" })
                {
                    // Cancelling the save dialog leaves the status line as it was.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    File.WriteAllBytes(dialog.FileName, report.Content);
                    _status.Text = $"Saved {dialog.FileName}";
                }
                break;
            // Print and any other value land here: the PDF goes straight to the printer with no
            // dialog.
            default:
                await SilentPdfPrinter.PrintAsync(report.Content);
                _status.Text = $"Printed {report.FileName}";
                break;
        }
    });

    /// <summary>
    /// Shows the PDF in a WebView2 window from a temporary file, removed when the window closes.
    /// </summary>
    private void PreviewPdf(ApiFileDownload report)
    {
        // A GUID in the name gives each preview its own file, so several previews can be open at
        // once.
        var path = Path.Combine(Path.GetTempPath(), $"DrataBex-Preview-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, report.Content);
        var web = new WebView2 { Dock = DockStyle.Fill };
        var window = new Form { Text = report.FileName, Size = new Size(900, 1000), StartPosition = FormStartPosition.CenterParent };
        window.Controls.Add(web);
        // WebView2 starts when the window loads, with a profile folder under the temp path kept
        // apart from the station display's.
        window.Load += async (_, _) =>
        {
            await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "DrataBex.Desk", "PreviewWebView")));
            // The temporary file is opened through its file URI.
            web.CoreWebView2!.Navigate(new Uri(path).AbsoluteUri);
        };
        // An IOException while deleting is ignored and the file stays in the temp folder.
        window.FormClosed += (_, _) => { try { File.Delete(path); } catch (IOException) { } };
        // Shown without blocking, owned by the main form.
        window.Show(this);
    }
}

/// <summary>
/// Grid row for one incident or one of its calls. FromIncident fixes the display strings.
/// CaseReceived, IncidentAddress and the close report members are worked out from Incident on every
/// read, and Key tells rows apart.
/// </summary>
internal sealed class IncidentGridRow
{
    public long Id { get; init; }
    public string Cases { get; init; } = string.Empty;
    /// <summary>
    /// Two lines: the case numbers, then the dispatch time or, without one, the last update, in
    /// local time as month/day hour:minute.
    /// </summary>
    public string CaseReceived => $"{Cases}\r\n{(Incident.DispatchedAtUtc ?? Incident.UpdatedAtUtc).ToLocalTime():MM/dd HH:mm}";
    public string Type { get; init; } = string.Empty;
    public string Priority { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Department { get; init; } = string.Empty;
    public string LatestEvent { get; init; } = string.Empty;
    public string Closed { get; init; } = string.Empty;
    public string IncidentAddress => $"{Type}\r\n{Address}";
    public bool IsOpen { get; init; }
    public ApiIncidentListItem Incident { get; init; } = new();
    /// <summary>
    /// The server's flag wins when present; otherwise it needs an exportable case number and at
    /// least one case number.
    /// </summary>
    public bool CanEnterCallDetails => Incident.CanEnterCallDetails ?? (Incident.HasExportableCaseNumber && Incident.IncidentCaseNumbers.Length > 0);
    public string CloseReportState => CanEnterCallDetails ? Incident.CloseReportStatus : "";
    /// <summary>
    /// True only when call details can be entered and the state is neither "None" nor empty.
    /// </summary>
    public bool HasCloseReportStatus => CanEnterCallDetails && CloseReportState is not ("None" or "");
    public string CloseReportAction => CanEnterCallDetails ? "Enter Call Details" : "";

    public long? CallId => Incident.CallId;

    /// <summary>
    /// Rows of the same incident differ only by call id; this pair is used for selection,
    /// open-state tracking and auto-printing.
    /// </summary>
    public (long IncidentId, long? CallId) Key => (Id, CallId);

    /// <summary>
    /// The JSON round trip builds a separate ApiIncidentListItem, so setting the call and case
    /// number leaves the source row's item as it was.
    /// </summary>
    public IncidentGridRow ForCall(long? callId, string? caseNumber = null)
    {
        var clone = JsonSerializer.Deserialize<ApiIncidentListItem>(JsonSerializer.Serialize(Incident))!;
        clone.CallId = callId;
        // A blank case number keeps the incident's whole case number list.
        if (!string.IsNullOrWhiteSpace(caseNumber))
        {
            clone.CaseNumber = caseNumber;
            clone.IncidentCaseNumbers = [caseNumber];
        }

        return FromIncident(clone);
    }

    /// <summary>
    /// Cases falls back to ExternalIncidentId when there are no case numbers. Status reads "Closed"
    /// for any closed item, otherwise the server status or "Open". Closed prefers the manual close
    /// time.
    /// </summary>
    public static IncidentGridRow FromIncident(ApiIncidentListItem item) => new()
    {
        Id = item.Id,
        Cases = item.IncidentCaseNumbers.Length == 0 ? item.ExternalIncidentId : string.Join(", ", item.IncidentCaseNumbers),
        Type = Display(item.Type),
        Priority = Display(item.Priority),
        Address = Display(item.Address),
        Status = item.IsOpen ? Display(item.Status, "Open") : "Closed",
        Department = Display(item.DepartmentName),
        LatestEvent = FormatDateTime(GetLatestEventUtc(item)),
        Closed = FormatDateTime(item.ManualClosedAtUtc ?? item.ClosedAtUtc),
        IsOpen = item.IsOpen,
        Incident = item
    };

    /// <summary>
    /// Blank or whitespace values show "-" unless another fallback is given.
    /// </summary>
    private static string Display(string? value, string fallback = "-") => string.IsNullOrWhiteSpace(value) ? fallback : value;
    private static string FormatDateTime(DateTime? value) => value is null ? "-" : value.Value.ToLocalTime().ToString("MM/dd/yyyy HH:mm");

    /// <summary>
    /// Latest of the update, close and dispatch times. For example, updated 10:00, closed 10:30 and
    /// dispatched 09:50 gives 10:30; missing times are skipped.
    /// </summary>
    public static DateTime GetLatestEventUtc(ApiIncidentListItem item)
    {
        var latest = item.UpdatedAtUtc;

        if (item.ClosedAtUtc is not null && item.ClosedAtUtc.Value > latest)
        {
            latest = item.ClosedAtUtc.Value;
        }

        if (item.DispatchedAtUtc is not null && item.DispatchedAtUtc.Value > latest)
        {
            latest = item.DispatchedAtUtc.Value;
        }

        return latest;
    }
}

/// <summary>
/// Full-screen, borderless WebView2 window showing the configured page on the chosen monitor. After
/// each navigation it brings the page back to the configured address when an allowed fragment is
/// set and missed. It logs in when the page shows the expected login form, and relogs in after a
/// return from elsewhere. A watchdog loop reloads it on a schedule or when it looks stuck.
/// </summary>
internal sealed class ExternalWebForm : Form
{
    private readonly WebView2 _webView = new();
    private readonly Label _status = new();
    /// <summary>
    /// WebView2 user data folder, created on first load.
    /// </summary>
    private readonly string _userDataFolder;
    /// <summary>
    /// Cancels the running watchdog loop; replaced each time StartWatchdog runs.
    /// </summary>
    private CancellationTokenSource? _watchdogCts;
    private AppSettings _settings;
    /// <summary>
    /// Configured URL after NormalizeUrl; the "initial" page test in OnNavigatedAsync compares
    /// against it.
    /// </summary>
    private string _initialUrl;
    private bool _initialized;
    /// <summary>
    /// Set when a navigation lands outside the initial URL; a later return to it then triggers a
    /// relogin.
    /// </summary>
    private bool _sawNonInitialUrl;
    private bool _reloginInProgress;
    /// <summary>
    /// Stays MinValue until the first successful navigation, and the watchdog's staleness check is
    /// skipped until then.
    /// </summary>
    private DateTime _lastSuccessfulNavUtc = DateTime.MinValue;
    /// <summary>
    /// Relogins are at least 15 seconds apart, and redirects back to the configured page at least 2
    /// seconds apart.
    /// </summary>
    private DateTime _lastReloginAttemptUtc = DateTime.MinValue;
    private DateTime _lastDomainEnforceUtc = DateTime.MinValue;

    public ExternalWebForm(AppSettings settings, string userDataFolder)
    {
        // _settings is assigned only here and in ApplySettings.
        _settings = settings.Clone();
        _initialUrl = NormalizeUrl(_settings.ExternalWebPageUrl);
        _userDataFolder = userDataFolder;

        Text = "DrataBex Desk · Station Display";
        // Manual placement so the bounds set by MoveToSelectedMonitor are kept.
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.Black;
        // KeyPreview sends key presses to the form's KeyDown before the focused control gets them.
        KeyPreview = true;

        MoveToSelectedMonitor();
        BuildLayout();

        // The watchdog starts even when initialization fails; its reloads then return at once
        // because CoreWebView2 is null.
        Load += async (_, _) =>
        {
            await InitializeWebViewAsync();
            StartWatchdog();
        };

        FormClosed += (_, _) => StopWatchdog();
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// The "seen elsewhere" flag is reset because the initial URL may have changed. Before
    /// initialization nothing navigates here, and the later initialization uses these settings. The
    /// watchdog restarts, so its reload period counts from now.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        _settings = settings.Clone();
        _initialUrl = NormalizeUrl(_settings.ExternalWebPageUrl);
        _sawNonInitialUrl = false;
        MoveToSelectedMonitor();

        if (_initialized && _webView.CoreWebView2 is not null)
        {
            _ = NavigateAndLoginIfNeededAsync();
            StartWatchdog();
        }
    }

    public static bool TryNormalizeUrl(string? url, out string normalizedUrl, out string error)
    {
        normalizedUrl = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(url))
        {
            error = "Display page URL is required.";
            return false;
        }

        normalizedUrl = NormalizeUrl(url);
        if (!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "Display page URL must be a valid HTTP or HTTPS address.";
            return false;
        }

        return true;
    }

    public async Task ReloadAsync()
    {
        // Does nothing before WebView2 is ready. It reloads the current Source, which
        // NavigateWebView2Async swaps for the initial URL when blank.
        if (_webView.CoreWebView2 is null) return;
        await NavigateWebView2Async(_webView.CoreWebView2.Source);
    }

    public async Task ReloginAsync()
    {
        // Login needs all three login settings; without them this is a plain reload.
        if (HasLoginSettings)
        {
            await NavigateAndLoginIfNeededAsync();
            return;
        }

        await ReloadAsync();
    }

    public async Task ClearSessionAndReloginAsync()
    {
        // The session is cleared first, so the relogin starts like a fresh browser.
        await ClearWebSessionAsync();
        await ReloginAsync();
    }

    private void BuildLayout()
    {
        _webView.Dock = DockStyle.Fill;
        _webView.DefaultBackgroundColor = Color.Black;
        Controls.Add(_webView);

        // The status bar lies over the top of the page and stays hidden until ShowStatus.
        _status.Dock = DockStyle.Top;
        _status.Height = 42;
        _status.BackColor = DesktopTheme.Navy;
        _status.ForeColor = Color.White;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.Padding = new Padding(16, 0, 16, 0);
        _status.Visible = false;
        Controls.Add(_status);
        _status.BringToFront();
    }

    private async Task InitializeWebViewAsync()
    {
        // Runs once; _initialized stays false after a failure, so ApplySettings then does not
        // navigate.
        if (_initialized) return;

        try
        {
            ShowStatus("Loading kiosk display...");
            Directory.CreateDirectory(_userDataFolder);

            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: _userDataFolder);

            await _webView.EnsureCoreWebView2Async(environment);
            ConfigureWebView();

            // Set before the first navigation so that ApplySettings can navigate from this point
            // on.
            _initialized = true;
            await NavigateAndLoginIfNeededAsync();
        }
        catch (Exception ex)
        {
            ShowStatus($"Kiosk display failed to load: {ex.Message}");
        }
    }

    private void ConfigureWebView()
    {
        var core = _webView.CoreWebView2;
        if (core is null) return;

        core.Settings.IsStatusBarEnabled = false;

        // Each navigation start shows the loading bar and a successful completion hides it.
        core.NavigationStarting += (_, _) =>
        {
            ShowStatus("Loading kiosk display...");
        };

        core.NavigationCompleted += async (_, e) =>
        {
            if (e.IsSuccess)
            {
                HideStatus();
                _lastSuccessfulNavUtc = DateTime.UtcNow;
            }
            else
            {
                ShowStatus($"Kiosk display navigation failed: {e.WebErrorStatus}");
            }

            // Failed navigations are checked as well, using whatever Source the view holds.
            await OnNavigatedAsync(core.Source);
        };

        core.ProcessFailed += (_, e) =>
        {
            ShowStatus($"Kiosk display process failed: {e.ProcessFailedKind}");
        };
    }

    private async Task NavigateAndLoginIfNeededAsync()
    {
        // Read again from settings, so a changed configured URL takes effect here.
        _initialUrl = NormalizeUrl(_settings.ExternalWebPageUrl);
        var (ok, _) = await NavigateWebView2Async(_initialUrl);
        if (!ok)
        {
            // One retry after 1.2 seconds; if both attempts fail, no login is tried.
            await Task.Delay(1200);
            (ok, _) = await NavigateWebView2Async(_initialUrl);
        }
        if (!ok) return;
        if (!HasLoginSettings) return;

        // Login goes ahead only when the agency, user name and password fields and the login
        // button are all on the page.
        var hasLoginForm = await EvalBoolAsync("""
            (function(){
              const a = document.querySelector('input[name="Input.Agency"]');
              const u = document.querySelector('input[name="Input.Username"]');
              const p = document.querySelector('input[name="Input.Password"]');
              const b = document.querySelector('button[name="Input.button"][value="login"]');
              return !!(a && u && p && b);
            })();
            """);

        if (!hasLoginForm) return;

        // Each value becomes a JSON string literal, which is also a valid JavaScript string, so
        // quotes and backslashes are escaped.
        var agency = ToJsString(_settings.KioskLoginAgency);
        var user = ToJsString(_settings.KioskLoginUserName);
        var pass = ToJsString(_settings.KioskLoginPassword);

        var script = $$"""
            (function() {
              const a = document.querySelector('input[name="Input.Agency"]');
              const u = document.querySelector('input[name="Input.Username"]');
              const p = document.querySelector('input[name="Input.Password"]');
              const b = document.querySelector('button[name="Input.button"][value="login"]');
              if(a) a.value = {{agency}};
              if(u) u.value = {{user}};
              if(p) p.value = {{pass}};
              if(b) b.click();
            })();
            """;

        // The click is not awaited; the navigation it causes comes back through
        // NavigationCompleted and OnNavigatedAsync.
        await _webView.CoreWebView2.ExecuteScriptAsync(script);
    }

    private async Task<(bool Success, CoreWebView2WebErrorStatus? ErrorStatus)> NavigateWebView2Async(string url, int timeoutMs = 25000)
    {
        if (_webView.CoreWebView2 is null)
        {
            return (false, null);
        }

        // A blank URL falls back to the initial URL.
        url = NormalizeUrl(string.IsNullOrWhiteSpace(url) ? _initialUrl : url);
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the event
        // callback.
        var tcs = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Takes the first NavigationCompleted after it is attached and then detaches itself.
        void Handler(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _webView.CoreWebView2.NavigationCompleted -= Handler;
            tcs.TrySetResult(e);
        }

        _webView.CoreWebView2.NavigationCompleted += Handler;
        _webView.CoreWebView2.Navigate(url);

        // By default a navigation gets 25 seconds.
        var timeout = Task.Delay(timeoutMs);
        var completed = await Task.WhenAny(tcs.Task, timeout);
        if (completed != tcs.Task)
        {
            // On timeout the handler is detached and the null error status marks a timeout instead
            // of a failed navigation.
            _webView.CoreWebView2.NavigationCompleted -= Handler;
            return (false, null);
        }

        var navArgs = await tcs.Task;
        if (navArgs.IsSuccess)
        {
            return (true, null);
        }

        return (false, navArgs.WebErrorStatus);
    }

    private async Task OnNavigatedAsync(string? url)
    {
        // A blank URL, or a blank initial URL, does nothing.
        url = (url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(_initialUrl))
        {
            return;
        }

        // See IsSameOrStartsWith: the configured URL itself or any path below it counts as the
        // initial page.
        var isInitial = IsSameOrStartsWith(url, _initialUrl);
        if (!isInitial)
        {
            _sawNonInitialUrl = true;
        }

        // An empty fragment turns the redirect check off.
        var allowedFragment = _settings.KioskAllowedUrlFragment.Trim();
        if (!string.IsNullOrWhiteSpace(allowedFragment)
            && !url.Contains(allowedFragment, StringComparison.OrdinalIgnoreCase)
            && !isInitial)
        {
            // Soft allowlist enforcement: if a user escapes the configured external page and lands on a
            // different host/path fragment, bring them back to the configured kiosk URL.
            // We keep a short cooldown to avoid tight loops while the page is loading/transitioning.
            if (DateTime.UtcNow - _lastDomainEnforceUtc > TimeSpan.FromSeconds(2))
            {
                _lastDomainEnforceUtc = DateTime.UtcNow;
                await NavigateWebView2Async(_initialUrl);
            }

            return;
        }

        // When login credentials are configured and we've already navigated away from the
        // configured external page once, clear the session and re-login so the kiosk behaves
        // like a fresh browser session.
        //
        // This is intentionally conservative about loops (cooldown + single in-flight flag).
        if (_sawNonInitialUrl
            && isInitial
            && !_reloginInProgress
            && DateTime.UtcNow - _lastReloginAttemptUtc > TimeSpan.FromSeconds(15)
            && HasLoginSettings)
        {
            // Timestamps are set before the work, so a failed relogin still starts the 15-second
            // wait.
            _lastReloginAttemptUtc = DateTime.UtcNow;
            _reloginInProgress = true;

            try
            {
                await ClearWebSessionAsync();
                await NavigateAndLoginIfNeededAsync();
            }
            finally
            {
                // A new departure from the start URL must arm the next relogin, including the
                // login page that this relogin itself passed through.
                _reloginInProgress = false;
                _sawNonInitialUrl = false;
            }
        }
    }

    private void StartWatchdog()
    {
        // Stopping first keeps at most one watchdog loop running.
        StopWatchdog();
        _watchdogCts = new CancellationTokenSource();
        _ = RunWatchdogAsync(_watchdogCts.Token);
    }

    private void StopWatchdog()
    {
        _watchdogCts?.Cancel();
        _watchdogCts?.Dispose();
        _watchdogCts = null;
    }

    private async Task RunWatchdogAsync(CancellationToken cancellationToken)
    {
        // Checks every 10 seconds.
        using var periodic = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // The first scheduled reload counts from when the loop starts.
        var lastPeriodicReloadUtc = DateTime.UtcNow;

        try
        {
            while (await periodic.WaitForNextTickAsync(cancellationToken))
            {
                // The period is clamped to 1 through 1440 minutes: 0 gives one minute and 5000
                // gives a day.
                var reloadEvery = TimeSpan.FromMinutes(Math.Clamp(_settings.KioskReloadMinutes, 1, 1440));
                if (DateTime.UtcNow - lastPeriodicReloadUtc > reloadEvery)
                {
                    await RunOnUiThreadAsync(ReloadAsync);
                    lastPeriodicReloadUtc = DateTime.UtcNow;
                }

                // With no successful navigation for five minutes the page reloads. Any successful
                // navigation, reloads included, resets that count.
                if (_lastSuccessfulNavUtc != DateTime.MinValue
                    && DateTime.UtcNow - _lastSuccessfulNavUtc > TimeSpan.FromMinutes(5))
                {
                    await RunOnUiThreadAsync(ReloadAsync);
                    _lastSuccessfulNavUtc = DateTime.UtcNow;
                }

                // Healthy means the document has left the "loading" state; a script error, a
                // disposed form or no WebView counts as unhealthy.
                var healthy = await RunOnUiThreadAsync(() => EvalBoolAsync("""
                    (function(){
                      try { return document && document.readyState && document.readyState !== 'loading'; }
                      catch(e){ return false; }
                    })();
                    """));

                if (!healthy)
                {
                    await RunOnUiThreadAsync(ReloadAsync);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // expected
        }
    }

    /// <summary>
    /// All three of agency, user name and password must be non-blank.
    /// </summary>
    private bool HasLoginSettings =>
        !string.IsNullOrWhiteSpace(_settings.KioskLoginAgency)
        && !string.IsNullOrWhiteSpace(_settings.KioskLoginUserName)
        && !string.IsNullOrWhiteSpace(_settings.KioskLoginPassword);

    private void MoveToSelectedMonitor()
    {
        var screens = Screen.AllScreens;
        // The index is clamped to the screens present. With two screens, 5 gives 1 and -1 gives 0.
        var requestedIndex = Math.Clamp(_settings.KioskMonitorIndex, 0, Math.Max(0, screens.Length - 1));
        var target = screens[requestedIndex];

        // Returning to Normal first lets the new bounds apply, so maximizing happens on the target
        // screen.
        WindowState = FormWindowState.Normal;
        Bounds = target.Bounds;
        WindowState = FormWindowState.Maximized;
    }

    private async Task ClearWebSessionAsync()
    {
        if (_webView.CoreWebView2 is null) return;

        try
        {
            // Cookie, browsing data and script steps are each tried on their own, so one failing
            // does not stop the others.
            _webView.CoreWebView2.CookieManager.DeleteAllCookies();
        }
        catch
        {
            // non-fatal
        }

        try
        {
            await _webView.CoreWebView2.Profile.ClearBrowsingDataAsync();
        }
        catch
        {
            // non-fatal
        }

        try
        {
            // The script clears storage for the current page's origin only and unregisters its
            // service workers.
            await _webView.CoreWebView2.ExecuteScriptAsync("""
                (async function(){
                    try { localStorage && localStorage.clear && localStorage.clear(); } catch(e){}
                    try { sessionStorage && sessionStorage.clear && sessionStorage.clear(); } catch(e){}
                    try {
                        if (navigator.serviceWorker && navigator.serviceWorker.getRegistrations) {
                            const regs = await navigator.serviceWorker.getRegistrations();
                            for (const r of regs) { try { await r.unregister(); } catch(e){} }
                        }
                    } catch(e){}
                    return true;
                })();
                """);
        }
        catch
        {
            // non-fatal
        }
    }

    private async Task<bool> EvalBoolAsync(string js)
    {
        if (_webView.CoreWebView2 is null) return false;
        var raw = await _webView.CoreWebView2.ExecuteScriptAsync(js);

        // ExecuteScriptAsync returns JSON text (e.g. "true"/"false") with quotes for strings.
        return string.Equals(raw?.Trim().Trim('"'), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After disposal this completes without running the action. On the UI thread it runs directly.
    /// Otherwise BeginInvoke runs it there and the completion source carries its result or
    /// exception back.
    /// </summary>
    private Task RunOnUiThreadAsync(Func<Task> action)
    {
        if (IsDisposed)
        {
            return Task.CompletedTask;
        }

        if (!InvokeRequired)
        {
            return action();
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginInvoke(new Action(async () =>
        {
            try
            {
                await action();
                tcs.SetResult();
            }
            catch (Exception exc)
            {
                tcs.SetException(exc);
            }
        }));

        return tcs.Task;
    }

    /// <summary>
    /// After disposal this returns default(T), which is false for the watchdog's health check.
    /// </summary>
    private Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> action)
    {
        if (IsDisposed)
        {
            return Task.FromResult<T>(default!);
        }

        if (!InvokeRequired)
        {
            return action();
        }

        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginInvoke(new Action(async () =>
        {
            try
            {
                var result = await action();
                tcs.SetResult(result);
            }
            catch (Exception exc)
            {
                tcs.SetException(exc);
            }
        }));

        return tcs.Task;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the display window.
        if (e.KeyCode == Keys.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Ctrl+R starts a reload without waiting for it.
        if (e.Control && e.KeyCode == Keys.R)
        {
            _ = ReloadAsync();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Trailing slashes are ignored. For example, a root ending in "/board" matches "/board/" and
    /// "/board/live" but not "/boardroom", and not "/board?x=1".
    /// </summary>
    private static bool IsSameOrStartsWith(string actualUrl, string expectedRoot)
    {
        actualUrl = actualUrl.TrimEnd('/');
        expectedRoot = expectedRoot.TrimEnd('/');
        return actualUrl.Equals(expectedRoot, StringComparison.OrdinalIgnoreCase)
            || actualUrl.StartsWith(expectedRoot + "/", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeUrl(string? url)
    {
        var clean = (url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(clean)) return "about:blank";
        if (!clean.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !clean.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            clean = "https://" + clean;
        }

        return clean;
    }

    /// <summary>
    /// Null becomes an empty JavaScript string literal.
    /// </summary>
    private static string ToJsString(string value)
    {
        return JsonSerializer.Serialize(value ?? string.Empty);
    }

    private void ShowStatus(string message)
    {
        // Ignored once the window is disposed.
        if (IsDisposed) return;
        _status.Text = message;
        _status.Visible = true;
        _status.BringToFront();
    }

    private void HideStatus()
    {
        _status.Visible = false;
    }
}
