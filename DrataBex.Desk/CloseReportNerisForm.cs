/*
 * Collects the NERIS minimum fields for one incident in a modal dialog and sends them through the
 * API client. The constructor fills the controls from the preparation data and the lookup list,
 * then lays them out in nested table panels. Clicking Save, or pressing Enter, runs SaveAsync.
 * SaveAsync validates the input, converts the call times to UTC and posts them. On success it
 * closes the dialog with OK; on failure it shows the exception message and stays open.
 */
using DrataBex.Desk.Services;
using System.Text.RegularExpressions;
using Color = System.Drawing.Color;

namespace DrataBex.Desk;

internal sealed class CloseReportNerisForm : Form
{
    private readonly DrataBexApiClient _api;
    private readonly long _incidentId;
    /// <summary>
    /// The department limit of 10 characters fits the "FD" plus eight digits pattern that SaveAsync
    /// requires.
    /// </summary>
    private readonly TextBox _department = new() { MaxLength = 10 }, _number = new() { MaxLength = 128 };
    private readonly CheckedListBox _types = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    /// <summary>
    /// Each picker shows a checkbox, and an unchecked box means the time is absent.
    /// </summary>
    private readonly DateTimePicker _arrival = TimeField(), _answered = TimeField(), _created = TimeField();
    private readonly Label _error = new() { Dock = DockStyle.Fill, ForeColor = Color.Firebrick };
    private readonly Button _save = new() { Text = "Save NERIS data", Width = 170 };

    public CloseReportNerisForm(DrataBexApiClient api, long incidentId, NerisPreparationDto data, NerisLookupDto[] lookups)
    {
        _api = api;
        _incidentId = incidentId;
        Text = "NERIS minimum data";
        Size = new Size(760, 700);
        MinimumSize = new Size(620, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = DesktopTheme.Font(10.5f);
        BackColor = DesktopTheme.Canvas;
        _department.Text = data.DepartmentNerisId ?? ""; _number.Text = data.IncidentNumber ?? "";
        // Items.Add returns the new index, which SetItemChecked uses. A type starts checked only
        // when its code appears in IncidentTypes under a case-sensitive ordinal comparison.
        foreach (var type in lookups) _types.SetItemChecked(_types.Items.Add(new TypeItem(type)), data.IncidentTypes.Contains(type.Code, StringComparer.Ordinal));
        // When no create time is stored, the candidate time is shown instead, so the user can
        // accept or edit it.
        SetTime(_arrival, data.CallArrivalUtc); SetTime(_answered, data.CallAnsweredUtc); SetTime(_created, data.CallCreateUtc ?? data.CallCreateCandidateUtc);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        root.Controls.Add(DesktopTheme.Label("Minimum fields for this incident", 15, true), 0, 0);
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 78)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 210)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 78)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 78)); form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.Controls.Add(DesktopTheme.Field("Department NERIS ID *", _department), 0, 0); form.Controls.Add(DesktopTheme.Field("Incident number *", _number), 1, 0);
        var types = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 12, 10) };
        types.RowStyles.Add(new RowStyle(SizeType.Absolute, 27)); types.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        types.Controls.Add(DesktopTheme.Label("Incident types *", 10.5f, true), 0, 0); types.Controls.Add(_types, 0, 1); form.Controls.Add(types, 0, 1); form.SetColumnSpan(types, 2);
        form.Controls.Add(DesktopTheme.Field("Call arrival *", _arrival), 0, 2); form.Controls.Add(DesktopTheme.Field("Call answered *", _answered), 1, 2); form.Controls.Add(DesktopTheme.Field("Call created *", _created), 0, 3);
        var location = data.LocationNeedsReview ? "Location needs review in the incident record." : "Location is available.";
        // GetControlFromPosition fetches the summary label just added at column 0, row 4, so that
        // it can span both columns.
        form.Controls.Add(DesktopTheme.Label($"Source address: {data.SourceAddress ?? "—"}\n{location}\nMissing fields: {(data.MissingRequired.Length == 0 ? "none" : string.Join(", ", data.MissingRequired))}", 9, false, DesktopTheme.Muted), 0, 4); form.SetColumnSpan(form.GetControlFromPosition(0, 4)!, 2);
        root.Controls.Add(form, 0, 1);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
        actions.Controls.Add(_error, 0, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", Width = 96, DialogResult = DialogResult.Cancel }; DesktopTheme.Button(_save, true); DesktopTheme.Button(cancel, false);
        buttons.Controls.AddRange([_save, cancel]);
        actions.Controls.Add(buttons, 1, 0);
        root.Controls.Add(actions, 0, 2);
        Controls.Add(root); CancelButton = cancel; AcceptButton = _save; _save.Click += async (_, _) => await SaveAsync();
    }

    private static DateTimePicker TimeField() => new() { Format = DateTimePickerFormat.Custom, CustomFormat = "MM/dd/yyyy h:mm tt", ShowCheckBox = true };
    /// <summary>
    /// A null value leaves the picker unchecked with its default value. Stored UTC values are shown
    /// in local time, and ToLocalTime treats a value of Unspecified kind as UTC.
    /// </summary>
    private static void SetTime(DateTimePicker field, DateTime? value) { field.Checked = value.HasValue; if (value is not null) field.Value = value.Value.ToLocalTime(); }

    private async Task SaveAsync()
    {
        // Upper-casing lets an entry such as "fd12345678" pass the pattern check.
        var department = _department.Text.Trim().ToUpperInvariant(); var number = _number.Text.Trim();
        var types = _types.CheckedItems.Cast<TypeItem>().Select(x => x.Value.Code).ToArray();
        // Any failed check shows one combined message. For example, "FD1234567" fails because it
        // has only seven digits.
        if (!Regex.IsMatch(department, "^FD\\d{8}$") || number.Length == 0 || types.Length == 0 || !_arrival.Checked || !_answered.Checked || !_created.Checked)
        { _error.Text = "Enter the department ID, incident number, incident type, and all three call times."; return; }
        // The picker values are local, so they are converted back to UTC before they are compared
        // and sent.
        var arrival = _arrival.Value.ToUniversalTime(); var answered = _answered.Value.ToUniversalTime(); var created = _created.Value.ToUniversalTime();
        // Equal times pass the check. Arrival 10:00, answered 10:05 and created 10:02 is rejected
        // because answered is later than created.
        if (arrival > answered || answered > created) { _error.Text = "Call times must be arrival, answered, then created."; return; }
        // Disabling Save during the await blocks a second submission. The finally block re-enables
        // it on both success and failure.
        _save.Enabled = false;
        // An API failure puts its message in the error label and keeps the dialog open, so the
        // user can retry.
        try { await _api.SaveNerisRequirementsAsync(_incidentId, new(department, number, types, arrival, answered, created)); DialogResult = DialogResult.OK; Close(); }
        catch (Exception exception) { _error.Text = exception.Message; }
        finally { _save.Enabled = true; }
    }

    /// <summary>
    /// ToString supplies the "code · name" text shown in the list. SaveAsync reads Value.Code back
    /// from each checked item.
    /// </summary>
    private sealed record TypeItem(NerisLookupDto Value) { public override string ToString() => $"{Value.Code} · {Value.DisplayName}"; }
}
