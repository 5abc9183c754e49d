/*
 * Turns the updater's command-line arguments into one UpdateCommand and checks that the options
 * needed by the chosen mode are present. Parse walks the arguments left to right as name-value
 * pairs and fills the private setters. The per-mode requirements are applied only after the loop,
 * so options may come in any order, and a repeated option overwrites the earlier one.
 */
namespace DrataBex.Desk.Updater;

internal enum UpdateMode
{
	Apply,
	Rollback
}

/// <summary>
/// What the updater is asked to do, read from named options such as
/// <c>--install-directory "C:\Program Files\DrataBex\Desk" --package-path update.zip</c>.
/// </summary>
internal sealed class UpdateCommand
{
	/// <summary>
	/// Stays 0 when --process-id is absent, because Parse does not require it.
	/// </summary>
	public int ProcessId { get; private set; }
	public string InstallDirectory { get; private set; } = string.Empty;
	/// <summary>
	/// Because it has a default, its required check fails only when a blank value is passed
	/// explicitly, e.g. --application-file-name "".
	/// </summary>
	public string ApplicationFileName { get; private set; } = "DrataBex.Desk.exe";
	public UpdateMode Mode { get; private set; } = UpdateMode.Apply;
	public string BackupPath { get; private set; } = string.Empty;
	public string PackagePath { get; private set; } = string.Empty;
	public string ExpectedSha256 { get; private set; } = string.Empty;
	public string TargetVersion { get; private set; } = string.Empty;
	public bool LaunchAfterUpdate { get; private set; }

	/// <summary>
	/// Every option but --launch-after-update takes a value. Apply needs the package, its hash and
	/// the target version; Rollback needs the backup path.
	/// </summary>
	public static UpdateCommand Parse(string[] args)
	{
		var command = new UpdateCommand();
		for (int i = 0; i < args.Length; i++)
		{
			string name = args[i];
			if (name == "--launch-after-update")
			{
				command.LaunchAfterUpdate = true;
				continue;
			}

			// A following argument that begins with -- is taken as the next option. So
			// --install-directory --mode Apply throws here rather than using --mode as the
			// directory.
			if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
			{
				throw new ArgumentException($"The option {name} needs a value.");
			}

			// The prefix increment consumes the value, so the loop's own increment lands on the
			// next option name.
			string value = args[++i];
			switch (name)
			{
				case "--process-id":
					command.ProcessId = int.TryParse(value, out int processId)
						? processId
						: throw new ArgumentException($"The process id \"{value}\" is not a number.");
					break;
				case "--install-directory": command.InstallDirectory = value; break;
				case "--application-file-name": command.ApplicationFileName = value; break;
				case "--mode":
					// Enum.TryParse also accepts numbers, so IsDefined rejects a value such as 5
					// that parses but names no mode, while 1 gives Rollback. Case is ignored, so
					// rollback is accepted.
					command.Mode = Enum.TryParse(value, ignoreCase: true, out UpdateMode mode) && Enum.IsDefined(typeof(UpdateMode), mode)
						? mode
						: throw new ArgumentException($"The mode \"{value}\" is not Apply or Rollback.");
					break;
				case "--backup-path": command.BackupPath = value; break;
				case "--package-path": command.PackagePath = value; break;
				case "--expected-sha256": command.ExpectedSha256 = value; break;
				case "--target-version": command.TargetVersion = value; break;
				// Any unrecognised name throws. --launch-after-update, the only option without a
				// value, was handled before the value check.
				default: throw new ArgumentException($"Unknown option {name}.");
			}
		}

		Require(command.InstallDirectory, "--install-directory");
		Require(command.ApplicationFileName, "--application-file-name");
		// These checks run after every option has been read, so --mode may come after the options
		// it makes required.
		if (command.Mode == UpdateMode.Rollback)
		{
			Require(command.BackupPath, "--backup-path");
		}
		else
		{
			Require(command.PackagePath, "--package-path");
			Require(command.ExpectedSha256, "--expected-sha256");
			Require(command.TargetVersion, "--target-version");
		}

		return command;
	}

	private static void Require(string value, string name)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new ArgumentException($"The option {name} is required.");
		}
	}
}
