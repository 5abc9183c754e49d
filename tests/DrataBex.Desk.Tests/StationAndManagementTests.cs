/*
 * Exercises the station display window against a real local HTTP listener, the current user's
 * start-with-Windows run value, the settings dialog and the main window's managed check-in. The
 * display test serves pages from a background loop and records, for each request, its path and
 * whether the session cookie came back. It then compares that trail with what the display should
 * do after being sent away. The check-in tests route the check-in, the update manifest and the
 * package download through one Transport. They replace the updater launch with a list and parse
 * the resulting command line with the updater's own UpdateCommand.
 */
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using DrataBex.Desk.Services;
using Microsoft.Win32;

namespace DrataBex.Desk.Tests;

/// <summary>The station display, the settings dialog and managed check-in.</summary>
public sealed class StationAndManagementTests : IDisposable
{
    /// <summary>
    /// Settings, the activation file and the display's browser data live here and are removed with
    /// the folder after each test.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "desk-station-" + Guid.NewGuid().ToString("N"));

    public StationAndManagementTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TheStationDisplayReturnsToItsPageReloginsOnceAndEscapeClosesIt() => Ui.Run(async () =>
    {
        // Random.Next excludes its upper bound, so the port falls between 20000 and 39999.
        var port = new Random().Next(20000, 40000);
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = new List<(string Path, bool Session)>();
        // The loop runs off the UI thread. Each request gets a tiny page titled with its path and
        // sets the session cookie, so any later request without the cookie shows that the display
        // cleared its session.
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                var context = server.GetContext();
                // The list is locked because the test thread reads it while the loop appends.
                lock (served) served.Add((context.Request.Url!.AbsolutePath, context.Request.Cookies["session"] is not null));
                context.Response.AppendHeader("Set-Cookie", "session=1; Path=/");
                var page = System.Text.Encoding.UTF8.GetBytes($"<html><title>Board {context.Request.Url.AbsolutePath}</title></html>");
                context.Response.ContentLength64 = page.Length;
                // Keep-alive is turned off, so the connection ends after each page.
                context.Response.KeepAlive = false;
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        });
        var board = $"http://127.0.0.1:{port}/board";
        using var display = new ExternalWebForm(new AppSettings
        {
            ExternalWebPageUrl = board, KioskAllowedUrlFragment = "/board", KioskLoginAgency = "ST3", KioskLoginUserName = "display", KioskLoginPassword = "pass",
        }, Path.Combine(_folder, "web"));
        display.Show();
        // The private web view field is read by reflection so the test can watch the browser's
        // current address and title.
        var web = (Microsoft.Web.WebView2.WinForms.WebView2)typeof(ExternalWebForm).GetField("_webView", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(display)!;
        Ui.Wait(() => web.CoreWebView2?.Source == board);

        // Brought back from elsewhere, the display clears its session and logs in again, once:
        // a later reload of its page, past the relogin's cooldown, keeps the session.
        web.CoreWebView2!.Navigate($"http://127.0.0.1:{port}/elsewhere");
        // Waits one second of wall time through Ui.Wait, giving the display room to make any
        // further request before the list is checked.
        void Settle()
        {
            var until = DateTime.UtcNow.AddSeconds(1);
            Ui.Wait(() => DateTime.UtcNow > until);
        }
        // The three /board loads are the first visit, the return from /elsewhere and the relogin
        // after the session was cleared.
        Ui.Wait(() => { lock (served) return served.Count(p => p.Path == "/board") == 3; });
        Settle();
        Assert.Equal("Board /board", web.CoreWebView2.DocumentTitle);
        // Setting the last relogin attempt to DateTime.MinValue places the reload past any
        // cooldown. The kept session in the final entry therefore comes from the reload itself.
        typeof(ExternalWebForm).GetField("_lastReloginAttemptUtc", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(display, DateTime.MinValue);
        await display.ReloadAsync();
        Settle();
        // The trail is the first load without a cookie, the detour and the return with a cookie,
        // the relogin with the session cleared, and finally the reload with the new session.
        lock (served) Assert.Equal([("/board", false), ("/elsewhere", true), ("/board", true), ("/board", false), ("/board", true)], served);

        // OnKeyDown is protected, so it is invoked by reflection to simulate Escape without focus
        // or real key input.
        typeof(Form).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(display, [new KeyEventArgs(Keys.Escape)]);
        Assert.True(display.IsDisposed || !display.Visible);
    });

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Returns null when either the key or the value is missing.
        object? Value(string name) => Registry.CurrentUser.OpenSubKey(run)?.GetValue(name);
        // The current user's existing value is remembered so the finally block can put it back.
        var before = Value("DrataBex.Desk");
        // Plants a value under an older name to check that enabling removes it.
        using (var key = Registry.CurrentUser.CreateSubKey(run)) key.SetValue("ELVARIA.IAR.Desktop", "\"old.exe\" --autostart");
        var service = new WindowsAutoStartService();
        try
        {
            service.SetEnabled(true);
            // The value is the quoted executable path followed by --autostart.
            Assert.Matches("^\".+\" --autostart$", (string)Value("DrataBex.Desk")!);
            Assert.Null(Value("ELVARIA.IAR.Desktop"));
            Assert.True(service.IsEnabled());
            service.SetEnabled(false);
            Assert.Equal((false, null), (service.IsEnabled(), Value("DrataBex.Desk")));
        }
        finally
        {
            // Only a value that existed before is restored. When there was none, the last
            // SetEnabled(false) already left the key without it.
            if (before is not null) using (var key = Registry.CurrentUser.CreateSubKey(run)) key.SetValue("DrataBex.Desk", before);
        }
    }

    [Fact]
    public void SettingsShowTheLicenceRefusalAndSaveABlankOrGoodPageAddressWithStartWithWindows() => Ui.Run(() =>
    {
        // Every licence request is refused with 403 and a message that the dialog must show as
        // given.
        var refusing = new Transport((_, _) => Transport.Json("""{"message":"This licence service stand-in does not issue or refresh licences."}""", HttpStatusCode.Forbidden));
        var activation = Path.Combine(_folder, "license.json");
        using var license = new DesktopLicenseService(new Uri("http://127.0.0.1:5080/"), refusing.Client(), activation);
        // The settings file does not exist yet, so its absence later shows that a failed save
        // wrote nothing.
        var settings = AppSettings.Load(Path.Combine(_folder, "settings.json"));
        using var form = new SettingsForm(settings, license, new WindowsAutoStartService());
        form.Show();
        // Controls are taken in form order: the first text box is the licence key and the second
        // the display page address. Labels carry the messages.
        var boxes = Ui.All<TextBox>(form).ToArray();
        var labels = Ui.All<Label>(form).ToArray();

        boxes[0].Text = "KEY-123";
        Ui.Click(form, "Activate");
        Ui.Wait(() => labels.Any(l => l.Text.StartsWith("This licence service stand-in")));
        Assert.False(File.Exists(activation));
        // A refused activation makes exactly one call and writes no activation file.
        Assert.Equal("/api/licenses/activate", Assert.Single(refusing.Requests).Uri);

        boxes[1].Text = "http://";
        Ui.Click(form, "Save");
        // An invalid address shows the normaliser's message, and the save stops before the file is
        // written.
        Assert.Contains(labels, l => l.Text == "Display page URL must be a valid HTTP or HTTPS address.");
        Assert.False(File.Exists(settings.FilePath));
        // A station without a display saves a blank address, and Start with Windows with it.
        boxes[1].Text = " ";
        Ui.All<CheckBox>(form).Single().Checked = true;
        Ui.Click(form, "Save");
        // This writes the real run value for the current user, which the dialog reopened below
        // must show.
        Assert.Equal(("", true), (AppSettings.Load(settings.FilePath).ExternalWebPageUrl, new WindowsAutoStartService().IsEnabled()));

        // A fresh dialog over the same settings has to show the saved start-with-Windows state.
        using var again = new SettingsForm(settings, license, new WindowsAutoStartService());
        again.Show();
        var startWithWindows = Ui.All<CheckBox>(again).Single();
        Assert.True(startWithWindows.Checked);
        startWithWindows.Checked = false;
        // A scheme-less address is saved normalised to https, and unchecking the box removes the
        // run value.
        Ui.All<TextBox>(again).ElementAt(1).Text = "display.example/board";
        Ui.Click(again, "Save");
        Assert.Equal(("https://display.example/board", false), (AppSettings.Load(settings.FilePath).ExternalWebPageUrl, new WindowsAutoStartService().IsEnabled()));
    });

    /// <summary>
    /// The $$ raw string keeps single braces literal and interpolates with double braces. A null
    /// request id is written as JSON null, otherwise as a quoted string, and the managed settings
    /// carry version 4.
    /// </summary>
    private static string ControlAnswer(string? updateRequestId) =>
        $$"""{"settings":{"pollingSeconds":9,"autoPrintOnClose":false,"printerName":"Bay","reportTimeZoneId":"UTC","kioskReloadMinutes":30},"settingsVersion":4,"updateRequestId":{{(updateRequestId is null ? "null" : $"\"{updateRequestId}\"")}}}""";

    /// <summary>
    /// Settings start from a file that does not exist, so managed values can only come from the
    /// check-in. The updater launch just appends to Started, so no process is run.
    /// </summary>
    private (MainForm Form, Transport Transport, AppSettings Settings, List<System.Diagnostics.ProcessStartInfo> Started) Managed(string control, string manifest)
    {
        // Unlisted paths, such as the update result report, get an empty JSON object.
        var transport = new Transport((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/desktop-admin/check-in" => Transport.Json(control),
            "/api/desktop-updates/latest" => Transport.Json(manifest),
            "/api/desktop-updates/files/DrataBex.Desk-2.0.0.zip" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([80, 75, 5, 6]) },
            _ => Transport.Json("{}"),
        });
        var settings = AppSettings.Load(Path.Combine(_folder, "settings.json"));
        var started = new List<System.Diagnostics.ProcessStartInfo>();
        var form = new MainForm(settings, IncidentListTests.Fixture(transport, settings)) { StartUpdater = started.Add };
        return (form, transport, settings, started);
    }

    [Fact]
    public void ACheckInAppliesManagedSettingsAndHandsAnUpdateToTheUpdater() => Ui.Run(async () =>
    {
        var (form, transport, settings, started) = Managed(ControlAnswer("u-1"), """{"version":"2.0.0","packageUrl":"/api/desktop-updates/files/DrataBex.Desk-2.0.0.zip","sha256":"AB12"}""");

        // Two check-ins with the same update request id start the updater only once.
        await form.CheckInAsync();
        await form.CheckInAsync();

        var saved = AppSettings.Load(settings.FilePath);
        Assert.Equal((9, false, "Bay", "UTC", 30, 4L), (saved.PollingSeconds, saved.AutoPrintOnClose, saved.PrinterName, saved.ReportTimeZoneId, saved.KioskReloadMinutes, saved.ManagedSettingsVersion));
        // The first check-in identifies the device by the id the saved settings hold.
        Assert.Contains($"\"deviceId\":\"{saved.DeviceId}\"", transport.Requests[0].Body);
        // The last check-in reports version 4 as applied.
        Assert.Contains("\"appliedSettingsVersion\":4", transport.Requests.Last(r => r.Uri == "/api/desktop-admin/check-in").Body);
        var update = Assert.Single(started);
        // The updater's own parser reads the command line the program built.
        string[] args = [.. Regex.Matches(update.Arguments, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)];
        // Loads the updater from the test output folder and invokes its static Parse by
        // reflection, so the command line the main window built is read exactly as the updater
        // reads it.
        var parse = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DrataBex.Desk.Updater.exe")).GetType("DrataBex.Desk.Updater.UpdateCommand")!;
        var command = parse.GetMethod("Parse")!.Invoke(null, [args])!;
        string Option(string name) => parse.GetProperty(name)!.GetValue(command)!.ToString()!;
        // The install directory is the base directory without its trailing slash, and the process
        // id is this test process.
        Assert.Equal((System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), AppContext.BaseDirectory.TrimEnd('/'), "AB12", "2.0.0", "True", "Apply"),
            (Option("ProcessId"), Option("InstallDirectory"), Option("ExpectedSha256"), Option("TargetVersion"), Option("LaunchAfterUpdate"), Option("Mode")));
        Assert.Equal([80, 75, 5, 6], File.ReadAllBytes(Option("PackagePath")));
        // A copy of the updater executable is placed beside the downloaded package.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Option("PackagePath"))!, "DrataBex.Desk.Updater.exe")));
        Assert.Contains("\"requestId\":\"u-1\",\"status\":\"Started\"", transport.Requests.Single(r => r.Uri.EndsWith("/update-result")).Body);
    });

    [Fact]
    public void NoUpdateRequestMeansNoDownloadAndABadPackageAddressIsReportedAsFailed() => Ui.Run(async () =>
    {
        var (quiet, quietTransport, _, _) = Managed(ControlAnswer(null), "{}");
        await quiet.CheckInAsync();
        // With no update request the manifest is never fetched, so the check-in is the only
        // request.
        Assert.Equal(["/api/desktop-admin/check-in"], quietTransport.Requests.Select(r => r.Uri));

        // The manifest points the package at another host. Nothing is handed to the updater, and
        // the failure is reported under request u-2.
        var (form, transport, _, started) = Managed(ControlAnswer("u-2"), """{"version":"2.0.0","packageUrl":"https://elsewhere.example/evil.zip","sha256":"AB12"}""");
        await form.CheckInAsync();
        Assert.Empty(started);
        Assert.Contains("\"status\":\"Failed\",\"message\":\"The update manifest contains an unsupported package URL.\"", transport.Requests.Single(r => r.Uri.EndsWith("/update-result")).Body);
    });
}
