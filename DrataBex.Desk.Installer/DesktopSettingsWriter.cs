using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataBex.Desk.Installer;

/// <summary>
/// Writes the plan's settings to the desk program's settings.json under the names its AppSettings
/// reads, and reads a settings file back into a plan.
/// </summary>
internal static class DesktopSettingsWriter
{
    private static readonly string[] SettingNames =
    [
        nameof(DesktopInstallPlan.PollingSeconds), nameof(DesktopInstallPlan.AutoPrintOnClose), nameof(DesktopInstallPlan.PrinterName),
        nameof(DesktopInstallPlan.ReportTimeZoneId), nameof(DesktopInstallPlan.DepartmentCode), nameof(DesktopInstallPlan.ExternalWebPageUrl),
        nameof(DesktopInstallPlan.KioskDisplayName), nameof(DesktopInstallPlan.KioskLocation), nameof(DesktopInstallPlan.KioskStationCode),
        nameof(DesktopInstallPlan.KioskStationName), nameof(DesktopInstallPlan.KioskLoginAgency), nameof(DesktopInstallPlan.KioskLoginUserName),
        nameof(DesktopInstallPlan.KioskLoginPassword), nameof(DesktopInstallPlan.KioskAllowedUrlFragment), nameof(DesktopInstallPlan.KioskReloadMinutes),
        nameof(DesktopInstallPlan.KioskMonitorIndex), nameof(DesktopInstallPlan.OpenExternalWebPageOnStartup)
    ];

    private static PropertyInfo Setting(string name) => typeof(DesktopInstallPlan).GetProperty(name)!;

    /// <summary>
    /// Other values already in the file, such as ones the desk program keeps, stay as they are.
    /// </summary>
    public static void Write(DesktopInstallPlan plan)
    {
        var settings = File.Exists(plan.SettingsPath) && JsonNode.Parse(File.ReadAllText(plan.SettingsPath)) is JsonObject existing ? existing : [];
        foreach (var name in SettingNames)
        {
            settings[name] = JsonSerializer.SerializeToNode(Setting(name).GetValue(plan));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(plan.SettingsPath)!);
        File.WriteAllText(plan.SettingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Sets each setting the file holds, matched ignoring case, and leaves the others.
    /// </summary>
    public static void ApplyImportedSettings(DesktopInstallPlan plan, string path)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(path));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} is not valid JSON: {exception.Message}");
        }

        if (root is not JsonObject file)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a DrataBex Desk settings file: it must hold one JSON object.");
        }

        var values = new List<(PropertyInfo Property, object? Value)>();
        foreach (var item in file)
        {
            var name = SettingNames.FirstOrDefault(n => string.Equals(n, item.Key, StringComparison.OrdinalIgnoreCase));
            if (name is null || item.Value is null) continue;
            try
            {
                values.Add((Setting(name), item.Value.Deserialize(Setting(name).PropertyType)));
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
            {
                throw new InvalidDataException($"The setting {item.Key} in {Path.GetFileName(path)} has a value of the wrong kind.");
            }
        }

        // Applied only once every value has been read, so a bad file changes nothing.
        foreach (var (property, value) in values) property.SetValue(plan, value);
    }
}
