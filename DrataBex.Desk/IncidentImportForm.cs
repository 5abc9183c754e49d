/*
 * A modal dialog that takes pasted incident JSON, checks locally that it parses and that its root
 * is a JSON object, and then passes the trimmed text to the API client's ImportIncidentAsync. On
 * success it stores the returned result in ImportResult, sets DialogResult to OK and closes. On
 * failure it shows the message in the red label under the text box and keeps the dialog open.
 * While the request is running, SetProcessing locks the input and both buttons.
 */
using System.Text.Json;
using DrataBex.Desk.Services;

namespace DrataBex.Desk;

internal sealed class IncidentImportForm : Form
{
    private readonly DrataBexApiClient _apiClient;

    private readonly TextBox _jsonText = new();
    private readonly Label _errorLabel = new();
    private readonly Button _cancelButton = new();
    private readonly Button _processButton = new();

    /// <summary>
    /// Set only after a successful import, just before DialogResult becomes OK, so a caller should
    /// read it only when the dialog returns OK; otherwise it stays null.
    /// </summary>
    public IncidentImportResult? ImportResult { get; private set; }

    public IncidentImportForm(DrataBexApiClient apiClient)
    {
        _apiClient = apiClient;
        Text = "Import Incident JSON";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(680, 500);
        Size = new Size(820, 620);
        Font = new Font("Segoe UI", 9F);
        ShowInTaskbar = false;
        MinimizeBox = false;
        BuildLayout();
        // The text box accepts Return, so Enter inside it inserts a newline and does not trigger
        // Process.
        AcceptButton = _processButton;
        CancelButton = _cancelButton;
    }

    private void BuildLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            Padding = new Padding(18),
            BackColor = Color.White
        };
        // The rows are the instruction label, the JSON box taking all remaining height, the error
        // label (which collapses when its text is empty) and a fixed 48-pixel button strip.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Paste a complete incident JSON object. The incident will be processed immediately.",
            ForeColor = DesktopTheme.Navy,
            Margin = new Padding(0, 0, 0, 10)
        }, 0, 0);

        _jsonText.Dock = DockStyle.Fill;
        _jsonText.Multiline = true;
        _jsonText.AcceptsReturn = true;
        _jsonText.AcceptsTab = true;
        _jsonText.ScrollBars = ScrollBars.Both;
        _jsonText.WordWrap = false;
        _jsonText.Font = new Font("Consolas", 9.5F);
        _jsonText.PlaceholderText = "Paste incident JSON here";
        layout.Controls.Add(_jsonText, 0, 1);

        _errorLabel.AutoSize = true;
        _errorLabel.ForeColor = Color.Firebrick;
        // A height of 0 leaves the height unbounded, so long messages wrap at 760 pixels and grow
        // downward instead of widening the form.
        _errorLabel.MaximumSize = new Size(760, 0);
        _errorLabel.Margin = new Padding(0, 10, 0, 0);
        layout.Controls.Add(_errorLabel, 0, 2);

        // Right-to-left flow puts the first button added, Process, at the far right, with Cancel
        // to its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0)
        };
        layout.Controls.Add(buttons, 0, 3);

        ConfigureButton(_processButton, "Process", DesktopTheme.Blue);
        _processButton.Click += async (_, _) => await ProcessAsync();
        buttons.Controls.Add(_processButton);

        ConfigureButton(_cancelButton, "Cancel", DesktopTheme.Muted);
        // Setting DialogResult lets a click close the modal dialog without a handler.
        _cancelButton.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(_cancelButton);
    }

    private async Task ProcessAsync()
    {
        // The trimmed text is both what gets validated and what gets sent.
        var json = _jsonText.Text.Trim();
        if (string.IsNullOrWhiteSpace(json))
        {
            ShowError("Paste an incident JSON object before processing.");
            return;
        }

        try
        {
            // The text is parsed only to validate it, and the document is disposed at the end of
            // the block. Malformed text throws a JsonException, which the first catch reports. A
            // bare array or number parses but is rejected here.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                ShowError("Incident JSON must contain one JSON object.");
                return;
            }

            SetProcessing(true);
            _errorLabel.Text = string.Empty;
            // The raw string is sent as typed rather than re-serialized from the parsed document.
            ImportResult = await _apiClient.ImportIncidentAsync(json);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (JsonException exception)
        {
            ShowError("Invalid JSON: " + exception.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            // Any other exception type is not caught here and escapes the async click handler.
            ShowError(exception.Message);
        }
        finally
        {
            // This also runs after the early validation returns, which is harmless. The check
            // skips touching controls if the form has been disposed by the time the await resumes.
            if (!IsDisposed)
            {
                SetProcessing(false);
            }
        }
    }

    private void SetProcessing(bool processing)
    {
        _jsonText.Enabled = !processing;
        _cancelButton.Enabled = !processing;
        _processButton.Enabled = !processing;
        _processButton.Text = processing ? "Processing..." : "Process";
        UseWaitCursor = processing;
    }

    /// <summary>
    /// Focus goes back to the text box so the user can correct the input at once.
    /// </summary>
    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _jsonText.Focus();
    }

    private static void ConfigureButton(Button button, string text, Color backColor)
    {
        button.Text = text;
        button.Width = 100;
        button.Height = 32;
        button.Margin = new Padding(8, 0, 0, 0);
        button.BackColor = backColor;
        button.ForeColor = Color.White;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
    }
}
