using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataBex.Desk;

/// <summary>
/// The current user's desk settings, kept as JSON in settings.json under the per-user application
/// data folder, where the installer writes them. Defaults follow DesktopManagedSettings.
/// </summary>
internal sealed class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVARIA", "IAR.Desktop", "settings.json");

    /// <summary>The file these settings came from and are saved to.</summary>
    [JsonIgnore]
    public string FilePath { get; private set; } = DefaultPath;

    /// <summary>This installation's id for managed check-in, made at the first check-in.</summary>
    public string DeviceId { get; set; } = "";

    /// <summary>The version of the managed settings last applied.</summary>
    public long ManagedSettingsVersion { get; set; }

    public int PollingSeconds { get; set; } = 5;
    public bool AutoPrintOnClose { get; set; } = true;
    public string PrinterName { get; set; } = "";
    public string ReportTimeZoneId { get; set; } = "Eastern Standard Time";
    public string DepartmentCode { get; set; } = "";
    public int? PreferredAgencyId { get; set; }
    public string Scope { get; set; } = "";

    /// <summary>
    /// The licence service; a test machine points this at its own stand-in.
    /// </summary>
    public string LicenseServiceUrl { get; set; } = "https://api.tordador.example";

    public string ExternalWebPageUrl { get; set; } = "";
    public bool OpenExternalWebPageOnStartup { get; set; }
    public string KioskDisplayName { get; set; } = "";
    public string KioskLocation { get; set; } = "";
    public string KioskStationCode { get; set; } = "";
    public string KioskStationName { get; set; } = "";
    public string KioskLoginAgency { get; set; } = "";
    public string KioskLoginUserName { get; set; } = "";
    public string KioskLoginPassword { get; set; } = "";
    public string KioskAllowedUrlFragment { get; set; } = "";
    public int KioskReloadMinutes { get; set; } = 15;
    public int KioskMonitorIndex { get; set; }

    /// <summary>
    /// A missing file gives the defaults; a value the file leaves out keeps its default.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings()
            : new AppSettings();
        settings.FilePath = path;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
