/*
 * A modal dialog that gathers one member's ISN and name parts and builds a MemberDto from them
 * when Add member is pressed with the required fields filled. The caller passes an ISN to prefill,
 * shows the dialog, and reads Member only after an OK result. Nothing is sent anywhere from this
 * form.
 */
using DrataBex.Contracts.Incidents;

namespace DrataBex.Desk;

/// <summary>
/// Collects a new agency member for the attendance dialog's Add member. ISN, first name and last
/// name are required; Member is set only when the dialog closes with OK.
/// </summary>
internal sealed class CloseReportMemberForm : Form
{
    readonly TextBox _isn = new() { MaxLength = 32 };
    readonly TextBox _firstName = new() { MaxLength = 80 };
    readonly TextBox _middleInitial = new() { MaxLength = 1 };
    readonly TextBox _lastName = new() { MaxLength = 80 };
    readonly TextBox _suffix = new() { MaxLength = 16 };
    readonly TextBox _title = new() { MaxLength = 80 };
    /// <summary>
    /// Shows the validation message; the dialog stays open while a message is shown.
    /// </summary>
    readonly Label _error = DesktopTheme.Label("", 10, color: DesktopTheme.Red);
    /// <summary>
    /// Stays null until OK. Read it only when ShowDialog returned OK, because Cancel or closing the
    /// window leaves it unset.
    /// </summary>
    internal MemberDto Member { get; private set; } = null!;

    internal CloseReportMemberForm(string isn)
    {
        Text = "Add member";
        ClientSize = new(560, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = DesktopTheme.Font(10.5f);
        BackColor = DesktopTheme.Canvas;
        // The given ISN is only a starting value and stays editable; Shown moves the focus past it
        // when it is non-empty.
        _isn.Text = isn;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 2, RowCount = 5 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 50)); layout.ColumnStyles.Add(new(SizeType.Percent, 50));
        // Pixel heights for the three field rows, the error line and the button row, matching
        // RowCount 5.
        foreach (var height in new[] { 74, 74, 74, 50, 56 }) layout.RowStyles.Add(new(SizeType.Absolute, height));
        layout.Controls.Add(DesktopTheme.Field("ISN *", _isn), 0, 0); layout.Controls.Add(DesktopTheme.Field("Title", _title), 1, 0);
        layout.Controls.Add(DesktopTheme.Field("First name *", _firstName), 0, 1); layout.Controls.Add(DesktopTheme.Field("Middle initial", _middleInitial), 1, 1);
        layout.Controls.Add(DesktopTheme.Field("Last name *", _lastName), 0, 2); layout.Controls.Add(DesktopTheme.Field("Suffix", _suffix), 1, 2);
        layout.Controls.Add(_error, 0, 3); layout.SetColumnSpan(_error, 2);
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "Add member", Width = 132 };
        // Cancel closes through its DialogResult without running validation, which leaves Member
        // unset.
        var cancel = new Button { Text = "Cancel", Width = 112, DialogResult = DialogResult.Cancel };
        DesktopTheme.Button(ok, true); DesktopTheme.Button(cancel, false);
        ok.Click += (_, _) =>
        {
            // All parts are trimmed, and the middle initial is upper-cased, so " k " becomes K.
            var (first, middle, last, suffix) = (_firstName.Text.Trim(), _middleInitial.Text.Trim().ToUpperInvariant(), _lastName.Text.Trim(), _suffix.Text.Trim());
            // Only ISN, first name and last name are checked for blanks after trimming; title,
            // middle initial and suffix may be empty.
            if (_isn.Text.Trim().Length == 0 || first.Length == 0 || last.Length == 0) { _error.Text = "Enter the member's ISN, first name and last name."; return; }
            // Empty parts are dropped before joining. First Jo, middle k, last Ro and suffix II
            // give "Jo K. Ro II"; without middle initial or suffix the result is "Jo Ro".
            var name = string.Join(" ", new[] { first, middle.Length == 0 ? "" : middle + ".", last, suffix }.Where(part => part.Length > 0));
            // A blank middle initial or suffix is passed as null rather than an empty string,
            // while an empty title stays empty.
            Member = new MemberDto(0, name, _title.Text.Trim(), _isn.Text.Trim(), [], true, first, middle.Length == 0 ? null : middle, last, suffix.Length == 0 ? null : suffix);
            DialogResult = DialogResult.OK; Close();
        };
        row.Controls.AddRange([ok, cancel]);
        layout.Controls.Add(row, 0, 4); layout.SetColumnSpan(row, 2);
        Controls.Add(layout);
        AcceptButton = ok; CancelButton = cancel;
        // When the dialog is shown, focus goes to the ISN box only if no ISN was given; otherwise
        // it goes to the first name.
        Shown += (_, _) => (_isn.TextLength == 0 ? _isn : _firstName).Focus();
    }
}
