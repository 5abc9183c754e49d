/*
 * Turns starting with the user's logon on or off through the current user's Run registry key and
 * reports whether it is on. Each SetEnabled call first removes the second value name, so
 * afterwards at most the current name remains.
 */
using Microsoft.Win32;

namespace DrataBex.Desk.Services;

/// <summary>
/// Keeps the Windows HKCU Run entry aligned with the per-user autostart setting.
/// </summary>
internal sealed class WindowsAutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DrataBex.Desk";

    public bool IsEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Either value name with non-blank text counts as enabled; a missing key yields false.
        return runKey?.GetValue(ValueName) is string currentValue && !string.IsNullOrWhiteSpace(currentValue)
            || runKey?.GetValue("ELVARIA.IAR.Desktop") is string legacyValue && !string.IsNullOrWhiteSpace(legacyValue);
    }

    public void SetEnabled(bool enabled)
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        runKey.DeleteValue("ELVARIA.IAR.Desktop", throwOnMissingValue: false);
        if (!enabled)
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var processPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Unable to determine the Desktop app executable path.");
        // Quotes the path so spaces do not split the command.
        runKey.SetValue(ValueName, $"\"{processPath}\" --autostart");
    }
}
