/*
 * Mutable settings whose initializers give defaults: polling every 5 seconds, auto-print on close,
 * and an empty printer name.
 */
namespace DrataBex.Contracts.Incidents;

public sealed class DesktopManagedSettings
{
    public int    PollingSeconds    { get; set; } = 5;
    public bool   AutoPrintOnClose  { get; set; } = true;
    public string PrinterName       { get; set; } = "";
    /// <summary>
    /// Default is a Windows time zone id, not an IANA name.
    /// </summary>
    public string ReportTimeZoneId  { get; set; } = "Eastern Standard Time";
    public int    KioskReloadMinutes { get; set; } = 15;
}
