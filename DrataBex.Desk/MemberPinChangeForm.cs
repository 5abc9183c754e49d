/*
 * Modal dialog that collects a new PIN twice, checks it locally, then passes both entries to the
 * caller's save delegate. A result with Status "Authenticated" and a non-null Proof is stored in
 * Identity, and the dialog closes with OK. Any other result, or any exception from the delegate,
 * is shown in the red error label and the dialog stays open. Both boxes are cleared whenever the
 * form closes.
 */
using DrataBex.Contracts.Incidents;

namespace DrataBex.Desk;

internal sealed class MemberPinChangeForm : Form
{
    readonly TextBox _newPin = new() { MaxLength = 12, UseSystemPasswordChar = true };
    readonly TextBox _confirmPin = new() { MaxLength = 12, UseSystemPasswordChar = true };
    readonly Label _error = DesktopTheme.Label("", 10, color: DesktopTheme.Red);
    /// <summary>
    /// Set only after a successful save, so it stays null when the dialog is cancelled.
    /// </summary>
    internal MemberSignInResult? Identity { get; private set; }

    internal MemberPinChangeForm(Func<string, string, Task<MemberSignInResult>> save)
    {
        Text = "Set a new PIN";
        ClientSize = new(500, 370);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = DesktopTheme.Font(10.5f);
        BackColor = DesktopTheme.Canvas;
        AutoScaleMode = AutoScaleMode.Dpi;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 5 };
        foreach (var height in new[] { 54, 64, 64, 70, 56 }) layout.RowStyles.Add(new(SizeType.Absolute, height));
        layout.Controls.Add(DesktopTheme.Label("Choose a new PIN of 4–12 digits, other than 1111.", 11), 0, 0);
        layout.Controls.Add(DesktopTheme.Field("New PIN *", _newPin, 74), 0, 1);
        layout.Controls.Add(DesktopTheme.Field("Confirm new PIN *", _confirmPin, 74), 0, 2);
        layout.Controls.Add(_error, 0, 3);
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var submit = new Button { Text = "Save PIN", Width = 132 };
        var cancel = new Button { Text = "Cancel", Width = 112, DialogResult = DialogResult.Cancel };
        DesktopTheme.Button(submit, true); DesktopTheme.Button(cancel, false);
        submit.Click += async (_, _) =>
        {
            _error.Text = "";
            // Rejects a length outside 4–12, any character other than '0'–'9', and exactly "1111";
            // for example "12a4" fails the digit check while "0000" passes.
            if (_newPin.Text.Length is < 4 or > 12 || _newPin.Text.Any(c => c is < '0' or > '9') || _newPin.Text is "1111") { _error.Text = "Choose a new PIN of 4–12 digits, other than 1111."; _newPin.Focus(); return; }
            if (_newPin.Text != _confirmPin.Text) { _error.Text = "PIN confirmation does not match."; _confirmPin.Focus(); return; }
            // Disabling both buttons during the await stops a second click, Enter or Escape from
            // starting another save or closing the dialog mid-call; finally re-enables them.
            submit.Enabled = cancel.Enabled = false;
            try
            {
                var result = await save(_newPin.Text, _confirmPin.Text);
                // Throwing here sends a rejected status or a missing proof to the same catch,
                // which shows this message in the error label.
                if (result.Status != "Authenticated" || result.Proof is null) throw new InvalidOperationException("Your new PIN could not be saved. Please try again.");
                Identity = result; DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { _error.Text = ex.Message; }
            finally { submit.Enabled = cancel.Enabled = true; }
        };
        row.Controls.AddRange([submit, cancel]);
        layout.Controls.Add(row, 0, 4);
        Controls.Add(layout);
        AcceptButton = submit; CancelButton = cancel;
        Shown += (_, _) => _newPin.Focus();
        // Runs on every close, including cancel.
        FormClosed += (_, _) => { _newPin.Clear(); _confirmPin.Clear(); };
    }
}
