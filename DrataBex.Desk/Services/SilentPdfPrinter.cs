/*
 * Prints a PDF byte array without showing any window. The bytes are checked, written to a uniquely
 * named temp file, loaded into a WebView2 on an invisible form, and printed, and the temp file is
 * deleted whether or not printing succeeds.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace DrataBex.Desk.Services;

internal static class SilentPdfPrinter
{
    public static async Task PrintAsync(byte[] pdf)
    {
        // A non-interactive hidden WebView host prints to the default Windows printer
        // without the browser's print-confirmation dialog or user toolbar controls.
        if (pdf.Length < 4 || !pdf.AsSpan(0, 4).SequenceEqual("%PDF"u8))
        {
            // Every real PDF starts with the four ASCII bytes %PDF, so anything shorter or
            // different is rejected before touching disk.
            throw new InvalidDataException("The API response was not a PDF report.");
        }

        // The N format gives 32 hex digits, so concurrent prints never share a file.
        var path = Path.Combine(Path.GetTempPath(), $"BTSS-Print-{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(path, pdf);
        try
        {
            // The form must be shown for WebView2 to initialise, so zero opacity and an off-screen
            // location hide it instead.
            using var host = new Form
            {
                ShowInTaskbar = false,
                Opacity = 0,
                Size = new Size(800, 1000),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
            };
            using var web = new WebView2 { Dock = DockStyle.Fill };
            host.Controls.Add(web);
            host.Show();

            var environment = await CoreWebView2Environment.CreateAsync(
            null,
            Path.Combine(Path.GetTempPath(), "DrataBex.Desk", "SilentPrintWebView"));
            await web.EnsureCoreWebView2Async(environment);
            var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before Navigate so a fast completion is not missed.
            web.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                {
                    loaded.TrySetResult();
                }
                else
                {
                    loaded.TrySetException(new InvalidOperationException(
                        $"PDF could not load for printing: {e.WebErrorStatus}"));
                }
            };
            web.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
            // Throws TimeoutException if loading takes longer than 30 seconds.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var status = await web.CoreWebView2.PrintAsync(null);
            if (status != CoreWebView2PrintStatus.Succeeded)
            {
                throw new InvalidOperationException(
                    $"The default printer could not print the report ({status}).");
            }
        }
        finally
        {
            // Only IOException is swallowed, so a locked file does not hide the print result.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
