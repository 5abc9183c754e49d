/*
 * Holds the choices for one install run: where the payload and the install root are, which
 * optional steps run, and the settings values the desk program will read. DesktopInstallWorkflow
 * reads the step switches and the derived paths, and DesktopSettingsWriter is handed the whole
 * plan. The derived paths are computed from InstallRoot on every read, so changing InstallRoot
 * moves them all.
 */
namespace DrataBex.Desk.Installer;

/// <summary>
/// What one install run does, and the current user's settings it writes. The defaults match the
/// installer form's.
/// </summary>
internal sealed class DesktopInstallPlan
{
    /// <summary>
    /// Defaults to the installer's own folder, so its Desktop and Prerequisites subfolders are
    /// looked for beside the installer unless this is changed.
    /// </summary>
    public string PayloadRoot { get; set; } = AppContext.BaseDirectory;
    public string InstallRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DrataBex");
    /// <summary>
    /// When true, the workflow runs each matching runtime installer from the payload before it
    /// copies any program file.
    /// </summary>
    public bool InstallPrerequisites { get; set; } = true;
    public bool WriteSettings { get; set; } = true;
    public bool CreateStartMenuShortcut { get; set; } = true;
    public bool CreateDesktopShortcut { get; set; } = true;
    /// <summary>
    /// Off by default, unlike the shortcut switches. It is applied only on a fresh install; an
    /// upgrade or reinstall migrates the existing autostart instead.
    /// </summary>
    public bool EnableAutoStart { get; set; }
    public bool LaunchAfterInstall { get; set; } = true;

    public int PollingSeconds { get; set; } = 5;
    public bool AutoPrintOnClose { get; set; } = true;
    public string PrinterName { get; set; } = string.Empty;
    public string ReportTimeZoneId { get; set; } = "Eastern Standard Time";
    public string DepartmentCode { get; set; } = string.Empty;
    public string ExternalWebPageUrl { get; set; } = string.Empty;
    public string KioskDisplayName { get; set; } = string.Empty;
    public string KioskLocation { get; set; } = string.Empty;
    public string KioskStationCode { get; set; } = string.Empty;
    public string KioskStationName { get; set; } = string.Empty;
    public string KioskLoginAgency { get; set; } = string.Empty;
    public string KioskLoginUserName { get; set; } = string.Empty;
    public string KioskLoginPassword { get; set; } = string.Empty;
    public string KioskAllowedUrlFragment { get; set; } = string.Empty;
    public int KioskReloadMinutes { get; set; } = 15;
    public int KioskMonitorIndex { get; set; }
    public bool OpenExternalWebPageOnStartup { get; set; }

    /// <summary>The desk program's own folder inside the install root.</summary>
    public string DesktopInstallDir => Path.Combine(InstallRoot, "Desktop");

    /// <summary>
    /// The same path serves as the upgrade check before the copy and as the shortcut, autostart and
    /// launch target after it.
    /// </summary>
    public string ExistingExecutablePath => Path.Combine(DesktopInstallDir, "DrataBex.Desk.exe");

    /// <summary>The current user's settings file, which the desk program reads.</summary>
    public string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVARIA", "IAR.Desktop", "settings.json");
}
