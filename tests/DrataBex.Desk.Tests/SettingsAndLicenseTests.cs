/*
 * Checks how the API client, gated by the desktop licence service, refuses or sends requests. It
 * also checks how settings and the station display address survive loading, saving and
 * normalising. Licence answers are built by Auth and served by one Transport, while API calls go
 * through another, so the two request lists show separately what reached each side. Each test gets
 * its own temporary folder for the activation file and settings, deleted on dispose.
 */
using System.Net;
using System.Text.Json;
using DrataBex.Contracts.Incidents;
using DrataBex.Contracts.Licensing;
using DrataBex.Desk.Services;

namespace DrataBex.Desk.Tests;

public sealed class SettingsAndLicenseTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so every test gets a fresh folder and activation
    /// files never carry over between tests.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "desk-tests-" + Guid.NewGuid().ToString("N"));

    public SettingsAndLicenseTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Serialises with web defaults, so property names go out in camel case. The status carries the
    /// given licence id and read-only flag, one enabled and one disabled feature, and the 12 and
    /// "desk" that the read-only test later finds copied into the settings.
    /// </summary>
    private static string Auth(long licenseId, bool readOnly) => JsonSerializer.Serialize(new LicenseAuthenticationDto(
        "token-" + licenseId, 30, DateTime.UtcNow,
        new LicenseStatusDto(licenseId, 9, "Station 1", "K-1", "Annual", "Active", null, null, 1, 1, 12, "desk", [],
            [new("REPORT_API", true, null, null, true), new("CHIEF_REPORT", false, null, null, false)], DateTime.UtcNow, true, readOnly)),
        new JsonSerializerOptions(JsonSerializerDefaults.Web));

    [Fact]
    public async Task WithoutAnActivationTheTokenIsRefusedAndNothingIsSent()
    {
        var service = new Transport((_, _) => Transport.Json("{}"));
        using var license = new DesktopLicenseService(new Uri("http://127.0.0.1:5081/"), service.Client(), Path.Combine(_folder, "license.json"));
        var api = new Transport((_, _) => Transport.Json("{}"));
        using var client = new DrataBexApiClient(new AppSettings(), license, api.Client());

        // With no activation file the client refuses before any network call and points the user
        // to the licence settings, so both request lists stay empty.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetIncidentAgenciesAsync());

        Assert.Contains("Settings > License", refusal.Message);
        Assert.Empty(service.Requests);
        Assert.Empty(api.Requests);
    }

    [Fact]
    public async Task AReadOnlyLicenceReadsButRefusesWritesBeforeSending()
    {
        var service = new Transport((_, _) => Transport.Json(Auth(4711, readOnly: true)));
        using var license = new DesktopLicenseService(new Uri("http://127.0.0.1:5081/"), service.Client(), Path.Combine(_folder, "license.json"));
        // Spaces around the key are trimmed before it is posted, as the body check below shows.
        await license.ActivateAsync(" KEY-1 ");
        var api = new Transport((_, _) => Transport.Json("[]"));
        var settings = new AppSettings();
        using var client = new DrataBexApiClient(settings, license, api.Client());

        // Reads still go out under a read-only licence. Both writes are refused before sending, so
        // the API sees exactly one request, and the import refusal mentions renewal.
        Assert.Empty(await client.GetIncidentAgenciesAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SaveAttendanceAsync(1, new AttendanceSaveRequest([1], 1)));
        Assert.Contains("Renew", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.ImportIncidentAsync("{}"))).Message);

        Assert.Single(api.Requests);
        Assert.Equal((12, "desk"), (settings.PreferredAgencyId, settings.Scope));
        // Activation is followed by a refresh call to the licence service before the read is sent.
        Assert.Equal(("/api/licenses/activate", "/api/licenses/refresh"), (service.Requests[0].Uri, service.Requests[1].Uri));
        Assert.Contains("\"licenseKey\":\"KEY-1\"", service.Requests[0].Body);
        // Feature lookup ignores case, and a disabled feature reports false. EnabledFeatures lists
        // only the enabled one.
        Assert.Equal((true, false), (client.HasFeature("report_api"), client.HasFeature("CHIEF_REPORT")));
        Assert.Equal(["REPORT_API"], client.EnabledFeatures);
    }

    [Fact]
    public async Task AChangedLicenceMakesRequestsFailAndARefusalIsShown()
    {
        // Declared first so the answer lambda can read the transport's own request count.
        Transport service = null!;
        // Requests are recorded before they are answered, so the count includes the current one.
        // The first two licence answers therefore carry licence 1 and later ones licence 2, while
        // deactivation is always refused with 403.
        service = new Transport((request, _) => request.RequestUri!.AbsolutePath == "/api/licenses/deactivate"
            ? Transport.Json("""{"message":"This installation is not activated."}""", HttpStatusCode.Forbidden)
            : Transport.Json(Auth(service.Requests.Count <= 2 ? 1 : 2, readOnly: false)));
        var path = Path.Combine(_folder, "license.json");
        using var license = new DesktopLicenseService(new Uri("http://127.0.0.1:5081/"), service.Client(), path);
        await license.ActivateAsync("KEY-1");
        var api = new Transport((_, _) => Transport.Json("[]"));
        using var client = new DrataBexApiClient(new AppSettings(), license, api.Client());

        // The save goes out under licence 1. The next read sees licence 2, fails with "license
        // changed" and sends nothing, which is why the API saw a single request.
        await client.SaveAttendanceAsync(1, new AttendanceSaveRequest([1], 1));
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetIncidentAgenciesAsync());

        Assert.Contains("license changed", changed.Message);
        Assert.Single(api.Requests);
        // A refused deactivation surfaces the service's message unchanged and leaves the
        // activation file on disk.
        Assert.Equal("This installation is not activated.", (await Assert.ThrowsAsync<InvalidOperationException>(() => license.DeactivateAsync())).Message);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void SettingsWrittenUnderTheInstallerNamesAreReadAndSavedBack()
    {
        var path = Path.Combine(_folder, "settings.json");
        // Keys are written in PascalCase. The password's surrounding spaces must survive load,
        // save and clone.
        File.WriteAllText(path, """
            {"PollingSeconds":30,"AutoPrintOnClose":false,"PrinterName":"Bay","ReportTimeZoneId":"UTC","DepartmentCode":"ST3",
             "ExternalWebPageUrl":"https://display.example/","KioskDisplayName":"Bay 1","KioskLocation":"Hall","KioskStationCode":"S3",
             "KioskStationName":"Station 3","KioskLoginAgency":"A","KioskLoginUserName":"u","KioskLoginPassword":" p ",
             "KioskAllowedUrlFragment":"display.example","KioskReloadMinutes":20,"KioskMonitorIndex":1,"OpenExternalWebPageOnStartup":true}
            """);

        var settings = AppSettings.Load(path);
        settings.Save();
        var again = AppSettings.Load(path).Clone();

        Assert.Equal((30, false, "Bay", "UTC", "ST3", "https://display.example/", "Bay 1", "Hall", "S3", "Station 3", "A", "u", " p ", "display.example", 20, 1, true),
            (again.PollingSeconds, again.AutoPrintOnClose, again.PrinterName, again.ReportTimeZoneId, again.DepartmentCode, again.ExternalWebPageUrl,
             again.KioskDisplayName, again.KioskLocation, again.KioskStationCode, again.KioskStationName, again.KioskLoginAgency, again.KioskLoginUserName,
             again.KioskLoginPassword, again.KioskAllowedUrlFragment, again.KioskReloadMinutes, again.KioskMonitorIndex, again.OpenExternalWebPageOnStartup));
        // LicenseServiceUrl is absent from the file, so the loaded value is the built-in default,
        // and saving keeps it.
        Assert.Equal("https://api.tordador.example", again.LicenseServiceUrl);
        // A missing file loads with a five-second polling interval. A new AppSettings reports
        // Eastern Standard Time as its report time zone.
        Assert.Equal((5, "Eastern Standard Time"), (AppSettings.Load(Path.Combine(_folder, "none.json")).PollingSeconds, new AppSettings().ReportTimeZoneId));
    }

    [Theory]
    [InlineData(" ", false, "", "Display page URL is required.")]
    [InlineData("http://", false, "http://", "Display page URL must be a valid HTTP or HTTPS address.")]
    [InlineData("display.example/board", true, "https://display.example/board", "")]
    [InlineData(" http://127.0.0.1:8080 ", true, "http://127.0.0.1:8080", "")]
    public void StationDisplayAddressesAreNormalized(string url, bool ok, string normalized, string error)
    {
        Assert.Equal((ok, normalized, error), (ExternalWebForm.TryNormalizeUrl(url, out var n, out var e), n, e));
    }
}
