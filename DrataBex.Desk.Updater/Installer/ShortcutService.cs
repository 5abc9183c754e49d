/*
 * Keeps the application's Start Menu and desktop shortcuts and its per-user Run autostart value
 * pointed at one executable. Shortcuts are written through the Windows Script Host COM object.
 * Migration checks both all-users and per-user folders, rewrites any known shortcut at the current
 * location, and writes the Run value back only if one of the two names already held a value.
 */
using Microsoft.Win32;

namespace DrataBex.Desk.Installer;

/// <summary>
/// Creates, moves and re-targets the DrataBex Desk shortcuts and the per-user Run autostart
/// value. Entries under the old ELVARIA names are removed so that only one entry remains.
/// </summary>
internal static class ShortcutService
{
	private const string AutoStartValueName = "DrataBex.Desk";
	private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

	public static void CreateStartMenuShortcut(string targetPath)
	{
		string startMenu = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
			"DrataBex");
		Directory.CreateDirectory(startMenu);
		CreateShortcut(Path.Combine(startMenu, "DrataBex Desk.lnk"), targetPath, "DrataBex Desk");
	}

	public static void CreateDesktopShortcut(string targetPath)
	{
		string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
		Directory.CreateDirectory(desktop);
		CreateShortcut(Path.Combine(desktop, "DrataBex Desk.lnk"), targetPath, "DrataBex Desk");
	}

	/// <summary>
	/// Opens the Run key or creates it when absent; disabling removes both value names, enabling
	/// removes only the legacy one before writing.
	/// </summary>
	public static void SetAutoStart(bool enabled, string targetPath)
	{
		using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
			?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)!;
		if (!enabled)
		{
			key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
			key.DeleteValue("ELVARIA.GALRODOR.Desktop", throwOnMissingValue: false);
			return;
		}

		key.DeleteValue("ELVARIA.GALRODOR.Desktop", throwOnMissingValue: false);
		// Example: "D:\Program Files\Desk\Desk.exe" --autostart; the quotes keep a path with
		// spaces as one argument.
		key.SetValue(AutoStartValueName, $"\"{targetPath}\" --autostart");
	}

	public static void MigrateExistingRegistration(string targetPath)
	{
		Environment.SpecialFolder[] programFolders =
		{
			Environment.SpecialFolder.CommonPrograms,
			Environment.SpecialFolder.Programs
		};
		foreach (Environment.SpecialFolder folder in programFolders)
		{
			string? startMenu = Environment.GetFolderPath(folder);
			// GetFolderPath returns an empty string when the folder does not exist for this
			// account, so it is skipped.
			if (string.IsNullOrWhiteSpace(startMenu))
			{
				continue;
			}

			string desired = Path.Combine(startMenu, "DrataBex", "DrataBex Desk.lnk");
			// The desired path is itself a source, so an existing shortcut there is re-targeted in
			// place rather than deleted.
			string[] sources =
			{
				Path.Combine(startMenu, "ELVARIA", "ELVARIA GALRODOR Desktop.lnk"),
				Path.Combine(startMenu, "ELVARIA", "DrataBex Desk.lnk"),
				desired
			};
			foreach (string source in sources)
			{
				MigrateShortcut(source, desired, targetPath);
			}
		}

		Environment.SpecialFolder[] desktopFolders =
		{
			Environment.SpecialFolder.CommonDesktopDirectory,
			Environment.SpecialFolder.DesktopDirectory
		};
		foreach (Environment.SpecialFolder folder in desktopFolders)
		{
			string? desktop = Environment.GetFolderPath(folder);
			if (string.IsNullOrWhiteSpace(desktop))
			{
				continue;
			}

			string desired = Path.Combine(desktop, "DrataBex Desk.lnk");
			MigrateShortcut(Path.Combine(desktop, "ELVARIA GALRODOR Desktop.lnk"), desired, targetPath);
			MigrateShortcut(desired, desired, targetPath);
		}

		using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
		if (key is null)
		{
			return;
		}

		string? currentValue = key.GetValue(AutoStartValueName) as string;
		bool oldValuePresent = key.GetValue("ELVARIA.GALRODOR.Desktop") is string oldValue
			&& !string.IsNullOrWhiteSpace(oldValue);
		bool desiredValuePresent = !string.IsNullOrWhiteSpace(currentValue);
		key.DeleteValue("ELVARIA.GALRODOR.Desktop", throwOnMissingValue: false);
		key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
		// When the target still has the legacy file name, the legacy value name is kept.
		string valueName = string.Equals(
			Path.GetFileName(targetPath),
			"ELVARIA.GALRODOR.Desktop.exe",
			StringComparison.OrdinalIgnoreCase)
				? "ELVARIA.GALRODOR.Desktop"
				: AutoStartValueName;
		string command = $"\"{targetPath}\" --autostart";
		// Both values were deleted above, so one value is written back only when autostart was on
		// under either name; users who had it off stay off.
		if (desiredValuePresent || oldValuePresent)
		{
			key.SetValue(valueName, command);
		}
	}

	/// <summary>
	/// A missing source is a no-op. The new shortcut is saved before the source is deleted, so a
	/// failed save leaves the old one; the case-insensitive compare keeps it from deleting the
	/// shortcut just written when source and destination match.
	/// </summary>
	private static void MigrateShortcut(string source, string destination, string targetPath)
	{
		if (!File.Exists(source))
		{
			return;
		}

		Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
		CreateShortcut(destination, targetPath, "DrataBex Desk");
		if (!string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
		{
			File.Delete(source);
		}
	}

	/// <summary>
	/// Late-bound COM through dynamic; Save writes the .lnk, replacing any existing file, and ",0"
	/// selects the first icon in the target executable.
	/// </summary>
	private static void CreateShortcut(string shortcutPath, string targetPath, string description)
	{
		Type shellType = Type.GetTypeFromProgID("WScript.Shell")
			?? throw new InvalidOperationException("Windows Script Host is unavailable; shortcut creation failed.");
		dynamic shell = Activator.CreateInstance(shellType)
			?? throw new InvalidOperationException("Windows Script Host is unavailable; shortcut creation failed.");
		dynamic shortcut = shell.CreateShortcut(shortcutPath);
		shortcut.TargetPath = targetPath;
		shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
		shortcut.IconLocation = $"{targetPath},0";
		shortcut.Description = description;
		shortcut.Save();
	}
}
