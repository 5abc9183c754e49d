using Microsoft.Win32;

namespace DrataBex.Desk.Installer;

/// <summary>
/// Creates and updates shortcuts and the Windows auto-start entry.
/// </summary>
internal static class ShortcutService
{
    /// <summary>
    /// This is the value name under the current user's Run key. SetAutoStart and
    /// MigrateExistingRegistration both write and delete it.
    /// </summary>
    private const string AutoStartValueName = "DrataBex.Desk";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Creates the Start Menu shortcut.</summary>
    public static void CreateStartMenuShortcut(string targetPath)
    {
        string programsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            "DrataBex");
        Directory.CreateDirectory(programsDirectory);

        string shortcutPath = Path.Combine(programsDirectory, "DrataBex Desk.lnk");
        CreateShortcut(shortcutPath, targetPath, "DrataBex Desk");
    }

    /// <summary>Creates the public Desktop shortcut.</summary>
    public static void CreateDesktopShortcut(string targetPath)
    {
        string desktopDirectory = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonDesktopDirectory);
        Directory.CreateDirectory(desktopDirectory);

        string shortcutPath = Path.Combine(desktopDirectory, "DrataBex Desk.lnk");
        CreateShortcut(shortcutPath, targetPath, "DrataBex Desk");
    }

    /// <summary>
    /// Enables or disables login auto-start for the current user.
    /// The app is started with the <c>--autostart</c> argument.
    /// </summary>
    public static void SetAutoStart(bool enabled, string targetPath)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        // Disabling removes both the current and the pre-rename value names, so no auto-start
        // entry is left for this user.
        if (!enabled)
        {
            key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
            // Remove ELVARIA.IAR.Desktop too (the pre-rename value name).
            key.DeleteValue("ELVARIA.IAR.Desktop", throwOnMissingValue: false);
            return;
        }

        // Disable the legacy ELVARIA.IAR.Desktop value so only one autostart entry runs.
        key.DeleteValue("ELVARIA.IAR.Desktop", throwOnMissingValue: false);

        // The path is quoted so a path with spaces stays one argument, for example "C:\Program
        // Files\App\app.exe" --autostart.
        string command = $"\"{targetPath}\" --autostart";
        key.SetValue(AutoStartValueName, command);
    }

    /// <summary>
    /// Migrates an existing ELVARIA.IAR.Desktop installation to DrataBex Desk:
    /// moves shortcuts to the new names, refreshes shortcuts already under the new
    /// names, and rewrites the autostart entry if one was set.
    /// </summary>
    public static void MigrateExistingRegistration(string targetPath)
    {
        // 1. Start Menu — new folder.
        //    Check both All-Users and Current-User locations: an install run as
        //    the current user (non-elevated) wrote to CurrentUser\Programs, and a
        //    later install run elevated wrote to CommonPrograms only. In each
        //    location, move the old shortcut into the new folder beside it.
        IEnumerable<Environment.SpecialFolder> programsFolders =
        [
            Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.Programs,
        ];

        foreach (Environment.SpecialFolder folder in programsFolders)
        {
            string programs = Environment.GetFolderPath(folder);
            // GetFolderPath returns an empty string when the folder is not available for this
            // user, and that location is skipped.
            if (string.IsNullOrWhiteSpace(programs))
            {
                continue;
            }

            // The destination lives in the same Programs folder as the source.
            string newShortcut = Path.Combine(programs, "DrataBex", "DrataBex Desk.lnk");

            // Old locations to search for a source shortcut (checked in priority order).
            string[] sources =
            [
                Path.Combine(programs, "ELVARIA", "ELVARIA IAR Desktop.lnk"),
                Path.Combine(programs, "ELVARIA", "DrataBex Desk.lnk"),
                newShortcut, // already migrated — just refresh the target
            ];

            // Order matters: when an old shortcut exists it is written to newShortcut and then
            // deleted, so the last entry rewrites that same file again. If only newShortcut
            // exists, only its target is refreshed.
            foreach (string source in sources)
            {
                MigrateShortcut(source, newShortcut, targetPath);
            }
        }

        // 2. Desktop shortcut
        IEnumerable<string> desktopCandidates =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        ];

        foreach (string desktop in desktopCandidates)
        {
            if (string.IsNullOrWhiteSpace(desktop)) continue;

            string oldShortcut = Path.Combine(desktop, "ELVARIA IAR Desktop.lnk");
            string newShortcut = Path.Combine(desktop, "DrataBex Desk.lnk");
            MigrateShortcut(oldShortcut, newShortcut, targetPath);

            // Already-migrated case: old shortcut gone, refresh the new one.
            MigrateShortcut(newShortcut, newShortcut, targetPath);
        }

        // 3. Autostart registry value
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // Without a Run key there is no auto-start value under either name, so there is nothing to
        // migrate.
        if (key is null) return;

        // Check both value names to determine whether autostart is enabled.
        string? existingValue = key.GetValue(AutoStartValueName) as string;
        bool hadAutoStart = existingValue is not null && !string.IsNullOrWhiteSpace(existingValue);

        // Not set under the new name? Check the legacy value name too.
        if (!hadAutoStart)
        {
            string? legacyValue = key.GetValue("ELVARIA.IAR.Desktop") as string;
            hadAutoStart = legacyValue is not null && !string.IsNullOrWhiteSpace(legacyValue);
        }

        // Always remove legacy named value (ELVARIA.IAR.Desktop).
        key.DeleteValue("ELVARIA.IAR.Desktop", throwOnMissingValue: false);

        // Always remove the new named value first so we can set it defensively.
        key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);

        // If the installed executable is ELVARIA.IAR.Desktop.exe (staged upgrade),
        // use the pre-rename value name; otherwise use
        // the new DrataBex.Desk name.
        string autoStartValueName = string.Equals(
            Path.GetFileName(targetPath),
            "ELVARIA.IAR.Desktop.exe",
            StringComparison.OrdinalIgnoreCase)
            ? "ELVARIA.IAR.Desktop"
            : AutoStartValueName;

        // If neither value name held a non-blank command, both have been deleted above, so
        // auto-start stays off after migration.
        if (hadAutoStart)
        {
            string command = $"\"{targetPath}\" --autostart";
            key.SetValue(autoStartValueName, command);
        }
    }

    /// <summary>
    /// If <paramref name="source"/> exists, writes a shortcut at <paramref name="destination"/>
    /// pointing at <paramref name="targetPath"/> and deletes <paramref name="source"/>
    /// when it is a different file.
    /// </summary>
    private static void MigrateShortcut(string source, string destination, string targetPath)
    {
        if (!File.Exists(source))
        {
            return;
        }

        // The DrataBex subfolder may not exist yet when moving out of the ELVARIA folder.
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // Update the target in the final location.
        CreateShortcut(destination, targetPath, "DrataBex Desk");

        // Remove the old file if it is not the new path itself.
        if (!string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
        {
            // This runs only after CreateShortcut returns. If writing the new shortcut throws, the
            // old one is kept and the shortcut is not lost.
            File.Delete(source);
        }
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string description)
    {
        // The shell object is created late-bound from its ProgID, and the calls below on dynamic
        // go through the C# runtime binder. This throws if Windows Script Host is not registered.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is unavailable; shortcut creation failed.");
        dynamic shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Windows Script Host is unavailable; shortcut creation failed.");

        dynamic shortcut = shell.CreateShortcut(shortcutPath);

        shortcut.TargetPath = targetPath;
        // The app starts with its own folder as the working directory.
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
        // ",0" selects the first icon resource in the target executable.
        shortcut.IconLocation = $"{targetPath},0";
        shortcut.Description = description;
        shortcut.Save();
    }
}
