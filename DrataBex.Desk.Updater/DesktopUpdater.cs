/*
 * Replaces an installed application directory with either a hash-checked zip package or a saved
 * backup, once the running application has exited. Execute waits for the given process, validates
 * the install path, then runs Apply or Rollback. Both copy the current install into a timestamped
 * backup, fill a fresh staging directory beside the install, and check that the expected
 * executable sits at its root. They then swap staging in with two directory moves and record the
 * result in a per-user JSON file. A failure before the swap deletes staging and rethrows; a
 * failure during the swap moves the old directory back.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrataBex.Desk.Updater;

internal static class DesktopUpdater
{
	private const string ProductDirectoryName = "GALRODOR.Desktop";

	/// <summary>
	/// Shared by both JSON writers in this class.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = true
	};

	public static void Execute(UpdateCommand command)
	{
		// Waiting comes first because the install directory is moved during the swap, and the
		// running application's open files would block that.
		WaitForApplicationExit(command.ProcessId);
		string installDirectory = ValidateInstallDirectory(command.InstallDirectory, command.ApplicationFileName);
		if (command.Mode == UpdateMode.Rollback)
		{
			Rollback(command, installDirectory);
		}
		else
		{
			Apply(command, installDirectory);
		}

		if (command.LaunchAfterUpdate)
		{
			// A restored backup may only contain the legacy executable name, so the launch falls
			// back to it when the requested file is absent from the new install.
			string applicationFileName = File.Exists(Path.Combine(installDirectory, command.ApplicationFileName))
				? command.ApplicationFileName
				: "ELVARIA.GALRODOR.Desktop.exe";
			// Shortcuts and the Run value are re-pointed at the executable actually launched, so
			// they match whichever name survived the swap.
			Installer.ShortcutService.MigrateExistingRegistration(
				Path.Combine(installDirectory, applicationFileName));
			LaunchApplication(installDirectory, applicationFileName);
		}
	}

	/// <summary>
	/// The hash is checked before anything is written, the backup is taken before staging, and the
	/// state file is written only after the swap succeeds; on failure the backup is kept and only
	/// staging is removed.
	/// </summary>
	private static void Apply(UpdateCommand command, string installDirectory)
	{
		string packagePath = Path.GetFullPath(command.PackagePath);
		if (!File.Exists(packagePath))
		{
			throw new FileNotFoundException("The downloaded update package could not be found.", packagePath);
		}

		VerifySha256(packagePath, command.ExpectedSha256);

		// ProductVersion of the currently installed executable, or "unknown" when it has none; it
		// names the backup and is recorded as the previous version.
		string previousVersion = FileVersionInfo.GetVersionInfo(
			Path.Combine(installDirectory, command.ApplicationFileName)).ProductVersion ?? "unknown";
		string backupPath = CreateBackup(installDirectory, previousVersion, "update");
		string stagingDirectory = CreateStagingDirectory(installDirectory);

		try
		{
			ExtractArchive(packagePath, stagingDirectory);
			// A package without the executable at its root fails here and never replaces the
			// install.
			ValidateStagedApplication(stagingDirectory, command.ApplicationFileName);
			SwapInstallation(installDirectory, stagingDirectory);
			WriteUpdateState(previousVersion, command.TargetVersion, backupPath, isRollback: false);
		}
		catch
		{
			TryDeleteDirectory(stagingDirectory);
			throw;
		}
	}

	/// <summary>
	/// The chosen backup's "app" folder is copied, not moved, into staging, so it stays usable for
	/// another rollback; the current install is first backed up with reason "pre-rollback".
	/// </summary>
	private static void Rollback(UpdateCommand command, string installDirectory)
	{
		string backupRoot = GetBackupRoot();
		// GetFullPath resolves ".." segments, so a path such as Backups\..\Other fails the
		// IsWithin check below.
		string backupPath = Path.GetFullPath(command.BackupPath);
		if (!IsWithin(backupPath, backupRoot))
		{
			throw new InvalidOperationException("The selected rollback backup is outside the ELVARIA backup directory.");
		}

		string stagedDirectory = Path.Combine(backupPath, "app");
		string applicationFileName = File.Exists(Path.Combine(stagedDirectory, command.ApplicationFileName))
			? command.ApplicationFileName
			: "ELVARIA.GALRODOR.Desktop.exe";
		ValidateStagedApplication(
			stagedDirectory,
			applicationFileName);
		string previousVersion = FileVersionInfo.GetVersionInfo(
			Path.Combine(installDirectory, command.ApplicationFileName)).ProductVersion ?? "unknown";
		// Version from the backup's metadata, or "rollback" when the file or field is missing.
		string installedVersion = ReadBackupVersion(backupPath) ?? "rollback";
		CreateBackup(installDirectory, previousVersion, "pre-rollback");
		string rollbackDirectory = CreateStagingDirectory(installDirectory);
		try
		{
			CopyDirectory(stagedDirectory, rollbackDirectory);
			SwapInstallation(installDirectory, rollbackDirectory);
			// The recorded backup path is the one restored from, not the pre-rollback backup just
			// created.
			WriteUpdateState(previousVersion, installedVersion, backupPath, isRollback: true);
		}
		catch
		{
			TryDeleteDirectory(rollbackDirectory);
			throw;
		}
	}

	/// <summary>
	/// Moves the install aside to a uniquely named sibling, then moves staging into its place; both
	/// sit in the same parent, so the moves stay on one volume as Directory.Move requires. If the
	/// second move fails while the install path is empty, the original is moved back before
	/// rethrowing.
	/// </summary>
	private static void SwapInstallation(string installDirectory, string stagedDirectory)
	{
		// Example: D:\Apps\Desk becomes D:\Apps\Desk.previous- plus 32 hex digits; this needs
		// installDirectory without a trailing separator.
		string previous = $"{installDirectory}.previous-{Guid.NewGuid():N}";
		Directory.Move(installDirectory, previous);
		try
		{
			Directory.Move(stagedDirectory, installDirectory);
		}
		catch
		{
			if (!Directory.Exists(installDirectory) && Directory.Exists(previous))
			{
				Directory.Move(previous, installDirectory);
			}

			throw;
		}

		TryDeleteDirectory(previous);
	}

	/// <summary>
	/// Copies the whole install into a new folder's "app" subfolder, writes backup.json beside it
	/// and returns the backup folder.
	/// </summary>
	private static string CreateBackup(string installDirectory, string version, string reason)
	{
		string backupRoot = GetBackupRoot();
		Directory.CreateDirectory(backupRoot);
		// Example: version "1.0/beta" with reason "update" gives a yyyyMMdd-HHmmss UTC stamp
		// followed by -1.0_beta-update.
		string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Sanitize(version)}-{reason}";
		string backupPath = Path.Combine(backupRoot, name);
		// Two backups in the same second would share a name, so the second gets a GUID suffix.
		if (Directory.Exists(backupPath))
		{
			backupPath = Path.Combine(backupRoot, $"{name}-{Guid.NewGuid():N}");
		}

		string appBackup = Path.Combine(backupPath, "app");
		Directory.CreateDirectory(appBackup);
		CopyDirectory(installDirectory, appBackup);
		File.WriteAllText(Path.Combine(backupPath, "backup.json"), JsonSerializer.Serialize(new
		{
			product = "DrataBex.Desk",
			version,
			reason,
			createdUtc = DateTimeOffset.UtcNow,
			sourceInstallDirectory = installDirectory
		}, JsonOptions));
		return backupPath;
	}

	/// <summary>
	/// Each entry must resolve to a path starting with the staging path plus a separator; an entry
	/// like "../x.dll" resolves outside and aborts extraction. The trailing separator stops a
	/// sibling whose name merely begins with the staging name from matching.
	/// </summary>
	private static void ExtractArchive(string packagePath, string destinationDirectory)
	{
		Directory.CreateDirectory(destinationDirectory);
		string basePath = Path.GetFullPath(destinationDirectory) + Path.DirectorySeparatorChar;
		using ZipArchive archive = ZipFile.OpenRead(packagePath);
		foreach (ZipArchiveEntry entry in archive.Entries)
		{
			string destination = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
			if (!destination.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("The update archive contains an unsafe path.");
			}

			// An empty Name marks a directory entry, whose FullName ends in a slash; it only
			// creates the folder.
			if (string.IsNullOrEmpty(entry.Name))
			{
				Directory.CreateDirectory(destination);
				continue;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			entry.ExtractToFile(destination, overwrite: true);
		}
	}

	/// <summary>
	/// Convert.ToHexString yields 64 uppercase hex digits; the expected value loses dashes and
	/// surrounding whitespace and is compared ignoring case, so "ab-cd…" matches "ABCD…".
	/// </summary>
	private static void VerifySha256(string path, string expectedSha256)
	{
		using FileStream stream = File.OpenRead(path);
		string actual = Convert.ToHexString(SHA256.HashData(stream));
		string expected = expectedSha256.Replace("-", string.Empty, StringComparison.Ordinal).Trim();
		if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("The downloaded update package failed SHA-256 validation.");
		}
	}

	/// <summary>
	/// Trims trailing separators, so "D:\Apps\Desk\" becomes "D:\Apps\Desk", which staging and swap
	/// need to build sibling paths. Refuses a path equal to its root and any directory lacking the
	/// executable.
	/// </summary>
	private static string ValidateInstallDirectory(string value, string applicationFileName)
	{
		string full = Path.GetFullPath(value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		string root = Path.GetPathRoot(full)!;
		if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException("The updater cannot operate on a drive root.");
		}

		string applicationPath = Path.Combine(full, applicationFileName);
		if (!Directory.Exists(full) || !File.Exists(applicationPath))
		{
			throw new DirectoryNotFoundException("The DrataBex Desk installation could not be validated.");
		}

		return full;
	}

	private static void ValidateStagedApplication(string directory, string applicationFileName)
	{
		if (!Directory.Exists(directory) || !File.Exists(Path.Combine(directory, applicationFileName)))
		{
			throw new InvalidDataException($"The update payload does not contain {applicationFileName} at its root.");
		}
	}

	/// <summary>
	/// The dot-prefixed, GUID-suffixed name means repeated runs never reuse a staging folder.
	/// </summary>
	private static string CreateStagingDirectory(string installDirectory)
	{
		string parent = Directory.GetParent(installDirectory)?.FullName
			?? throw new InvalidOperationException("The Desktop install directory has no parent directory.");
		string staging = Path.Combine(parent, $".DrataBex.Desk.staging-{Guid.NewGuid():N}");
		Directory.CreateDirectory(staging);
		return staging;
	}

	/// <summary>
	/// Machine-wide backup root, normalized with GetFullPath so IsWithin compares normalized paths.
	/// </summary>
	private static string GetBackupRoot() =>
		Path.GetFullPath(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"ELVARIA",
			ProductDirectoryName,
			"Backups"));

	/// <summary>
	/// Per-user file holding only the latest update or rollback, overwritten each time.
	/// </summary>
	private static string GetUpdateStatePath() =>
		Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"ELVARIA",
			ProductDirectoryName,
			"last-update.json");

	private static void WriteUpdateState(
		string previousVersion,
		string installedVersion,
		string backupPath,
		bool isRollback)
	{
		string path = GetUpdateStatePath();
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, JsonSerializer.Serialize(new
		{
			product = "DrataBex.Desk",
			previousVersion,
			installedVersion,
			backupPath,
			isRollback,
			updatedUtc = DateTimeOffset.UtcNow
		}, JsonOptions));
	}

	/// <summary>
	/// Returns null when backup.json is absent, lacks "version", or holds JSON null there.
	/// </summary>
	private static string? ReadBackupVersion(string backupPath)
	{
		string metadataPath = Path.Combine(backupPath, "backup.json");
		if (!File.Exists(metadataPath))
		{
			return null;
		}

		using JsonDocument document = JsonDocument.Parse(File.ReadAllText(metadataPath));
		return document.RootElement.TryGetProperty("version", out JsonElement version)
			? version.GetString()
			: null;
	}

	/// <summary>
	/// A non-positive id means nothing to wait for. Otherwise the process is polled every 200 ms
	/// for up to 60 seconds, about 300 checks; the TimeoutException is not caught here and stops
	/// the update before any file changes.
	/// </summary>
	private static void WaitForApplicationExit(int processId)
	{
		if (processId <= 0)
		{
			return;
		}

		try
		{
			using Process process = Process.GetProcessById(processId);
			// HasExited is polled: under Mono, WaitForExit returns at once for a process that is
			// not this one's child.
			Stopwatch waited = Stopwatch.StartNew();
			while (!process.HasExited)
			{
				if (waited.ElapsedMilliseconds >= 60_000)
				{
					throw new TimeoutException("DrataBex Desk did not exit within one minute.");
				}

				Thread.Sleep(200);
			}
		}
		catch (ArgumentException)
		{
			// The application process has already exited.
		}
	}

	/// <summary>
	/// Shell execution starts the executable with the install directory as its working directory.
	/// </summary>
	private static void LaunchApplication(string installDirectory, string applicationFileName)
	{
		Process.Start(new ProcessStartInfo
		{
			FileName = Path.Combine(installDirectory, applicationFileName),
			WorkingDirectory = installDirectory,
			UseShellExecute = true
		});
	}

	/// <summary>
	/// Directories are created first so empty folders are copied too; files then overwrite any
	/// same-named file in the destination.
	/// </summary>
	private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
	{
		Directory.CreateDirectory(destinationDirectory);
		foreach (string directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
		{
			string relative = Path.GetRelativePath(sourceDirectory, directory);
			Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
		}

		foreach (string file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
		{
			string relative = Path.GetRelativePath(sourceDirectory, file);
			string destination = Path.Combine(destinationDirectory, relative);
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			File.Copy(file, destination, overwrite: true);
		}
	}

	/// <summary>
	/// The root gets exactly one trailing separator, so the root itself and a sibling like
	/// "BackupsOld" fail while "Backups\x" passes; case is ignored.
	/// </summary>
	private static bool IsWithin(string candidate, string root)
	{
		string normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
			+ Path.DirectorySeparatorChar;
		return candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Replaces each character invalid in a file name with '_' and trims, so a version string can
	/// form part of a folder name.
	/// </summary>
	private static string Sanitize(string value)
	{
		char[] invalid = Path.GetInvalidFileNameChars();
		return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
	}

	/// <summary>
	/// Used both for cleanup after failure and for removing the set-aside install after a
	/// successful swap.
	/// </summary>
	private static void TryDeleteDirectory(string path)
	{
		try
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, recursive: true);
			}
		}
		catch
		{
			// Preserve the primary failure; operators can remove abandoned staging folders later.
		}
	}
}
