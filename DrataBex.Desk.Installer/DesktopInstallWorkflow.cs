/*
 * Carries out a DesktopInstallPlan in a fixed order: prerequisite installers, replacing the
 * program folder from the payload, writing settings, shortcuts and autostart, then an optional
 * launch. ExecuteAsync is the only entry point. It fills one DesktopInstallResult, whose Messages
 * record completed steps and whose Warnings record skipped or failed optional ones, and it reports
 * each step's name to the progress sink before starting it. Whether the run counts as an upgrade
 * is decided from files present before anything is copied, and that decision picks between
 * migrating existing shortcuts and creating new ones.
 */
using System.Diagnostics;
using System.Threading;

namespace DrataBex.Desk.Installer;

/// <summary>
/// The collected outcome of one run. It is returned even when warnings were added; a run that
/// throws returns none.
/// </summary>
internal sealed class DesktopInstallResult
{
    public List<string> Messages { get; } = [];
    public List<string> Warnings { get; } = [];
}

/// <summary>
/// Runs an install or an upgrade from a payload folder that holds the desk program's files in
/// Desktop and, optionally, the prerequisite installers in Prerequisites. Steps that the machine
/// can do without, such as shortcuts, end in a warning when they fail; the rest stop the run.
/// </summary>
internal sealed class DesktopInstallWorkflow
{
    /// <summary>
    /// Each entry names a prerequisite, the file pattern looked for in the payload's Prerequisites
    /// folder, and the silent-install arguments passed to its installer. They run in array order.
    /// </summary>
    private static readonly (string Name, string Pattern, string Arguments)[] Prerequisites =
    [
        (".NET Desktop Runtime", "windowsdesktop-runtime-*.exe", "/install /quiet /norestart"),
        ("WebView2 Runtime", "MicrosoftEdgeWebview2Setup.exe", "/silent /install"),
    ];

    /// <summary>
    /// Cancellation only takes effect where a task is about to start and at the check before the
    /// copy. Once the copy has begun, the later steps do not look at the token. An exception from
    /// the copy or from the settings writer ends the run without a result.
    /// </summary>
    public async Task<DesktopInstallResult> ExecuteAsync(DesktopInstallPlan plan, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var result = new DesktopInstallResult();
        // Decided before the copy: a program already in place makes this an upgrade, and settings
        // alone a reinstall; both keep the current user's shortcuts and autostart.
        var existingInstall = File.Exists(plan.ExistingExecutablePath);
        // Example: a machine that only has settings.json left from a removed install gives
        // existingInstall false and maintenance true. Its shortcuts are then migrated rather than
        // created, and the final message still reads Install finished.
        var maintenance = existingInstall || File.Exists(plan.SettingsPath);

        if (plan.InstallPrerequisites)
        {
            foreach (var prerequisite in Prerequisites)
            {
                progress.Report($"Checking {prerequisite.Name}...");
                await InstallPrerequisiteAsync(plan, prerequisite, result, cancellationToken);
            }
        }

        // A cancellation requested during the prerequisite step stops the run here, before any
        // program file is touched.
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report("Copying DrataBex Desk files...");
        // The copy runs on a pool thread, so a caller on the UI thread stays responsive. Inside
        // the copy, existingInstall only chooses the backup folder's label.
        await Task.Run(() => CopyPayload(plan, existingInstall, result), cancellationToken);

        if (plan.WriteSettings)
        {
            progress.Report("Writing Desktop settings...");
            DesktopSettingsWriter.Write(plan);
            result.Messages.Add($"Settings written to {plan.SettingsPath}.");
        }

        // This is the executable just copied; shortcuts, autostart and the launch all point at it.
        var executable = plan.ExistingExecutablePath;
        if (maintenance)
        {
            progress.Report("Updating existing shortcuts and autostart...");
            // On a maintenance run, the plan's Start Menu, Desktop and autostart switches are not
            // consulted at all.
            Try(result, "Existing shortcuts and autostart now open the new install.", "Existing shortcuts could not be updated", () => ShortcutService.MigrateExistingRegistration(executable));
        }
        else
        {
            progress.Report("Creating shortcuts and autostart...");
            if (plan.CreateStartMenuShortcut) Try(result, "Start Menu shortcut created.", "Start Menu shortcut was not created", () => ShortcutService.CreateStartMenuShortcut(executable));
            if (plan.CreateDesktopShortcut) Try(result, "Desktop shortcut created.", "Desktop shortcut was not created", () => ShortcutService.CreateDesktopShortcut(executable));
            // Autostart is written on every fresh install and set explicitly off as well as on,
            // matching the plan.
            Try(result, plan.EnableAutoStart ? "Start with Windows enabled for the current user." : "Start with Windows disabled for the current user.",
                "Start with Windows could not be set", () => ShortcutService.SetAutoStart(plan.EnableAutoStart, executable));
        }

        if (plan.LaunchAfterInstall)
        {
            progress.Report("Starting DrataBex Desk...");
            // The returned Process is disposed at once because the run does not wait for the
            // program; a null return leaves nothing to dispose.
            Try(result, "DrataBex Desk started.", "DrataBex Desk could not be started", () =>
                Process.Start(new ProcessStartInfo { FileName = executable, WorkingDirectory = plan.DesktopInstallDir, UseShellExecute = true })?.Dispose());
        }

        progress.Report(existingInstall ? "Upgrade finished." : "Install finished.");
        return result;
    }

    private static async Task InstallPrerequisiteAsync(DesktopInstallPlan plan, (string Name, string Pattern, string Arguments) prerequisite, DesktopInstallResult result, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(plan.PayloadRoot, "Prerequisites");
        // When several files match, the one that sorts last as a string is run. A missing folder
        // and no match both end in a warning only.
        var installer = Directory.Exists(folder) ? Directory.GetFiles(folder, prerequisite.Pattern).OrderBy(x => x).LastOrDefault() : null;
        if (installer is null)
        {
            result.Warnings.Add($"{prerequisite.Name} installer is not in the payload; install it separately if this machine lacks it.");
            return;
        }

        try
        {
            // UseShellExecute false makes Process.Start run the file directly and return a process
            // object, whose exit code is read below.
            using var process = Process.Start(new ProcessStartInfo { FileName = installer, Arguments = prerequisite.Arguments, UseShellExecute = false })!;
            // WaitForExit blocks, so it runs on a pool thread. The token only prevents the wait
            // from starting; it does not stop an installer that is already running.
            await Task.Run(process.WaitForExit, cancellationToken);
            // 3010 means installed, with a restart pending.
            if (process.ExitCode is 0 or 3010) result.Messages.Add($"{prerequisite.Name} installed or already present.");
            else result.Warnings.Add($"{prerequisite.Name} installer ended with code {process.ExitCode}.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure to start or wait becomes a warning, while cancellation still propagates
            // so that the whole run stops.
            result.Warnings.Add($"{prerequisite.Name} installer could not run: {exception.Message}");
        }
    }

    /// <summary>
    /// An existing install is copied aside into Backups under the install root, then replaced
    /// whole, so no file of the old version stays behind.
    /// </summary>
    private static void CopyPayload(DesktopInstallPlan plan, bool existingInstall, DesktopInstallResult result)
    {
        // The payload must contain the program executable in its Desktop folder. Without it, the
        // run throws before the install folder is backed up or deleted.
        var source = Path.Combine(plan.PayloadRoot, "Desktop");
        if (!File.Exists(Path.Combine(source, "DrataBex.Desk.exe")))
        {
            throw new InvalidOperationException($"The payload has no DrataBex Desk program at {source}.");
        }

        // A missing or empty install folder needs no backup. Otherwise the folder is copied out in
        // full before it is deleted, so a failure during the backup copy leaves the old files in
        // place.
        if (Directory.Exists(plan.DesktopInstallDir) && Directory.EnumerateFileSystemEntries(plan.DesktopInstallDir).Any())
        {
            // The folder is named by local time to the second plus the word upgrade or reinstall.
            var backup = Path.Combine(plan.InstallRoot, "Backups", $"{DateTime.Now:yyyyMMdd-HHmmss}-{(existingInstall ? "upgrade" : "reinstall")}");
            CopyDirectory(plan.DesktopInstallDir, backup);
            Directory.Delete(plan.DesktopInstallDir, recursive: true);
            result.Messages.Add($"Previous files backed up to {backup}.");
        }

        var count = CopyDirectory(source, plan.DesktopInstallDir);
        result.Messages.Add($"{count} files copied to {plan.DesktopInstallDir}.");
    }

    private static int CopyDirectory(string source, string destination)
    {
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative path is the file path minus the source folder and one separator. For
            // source C:\p\Desktop and file C:\p\Desktop\x64\a.dll, the target is x64\a.dll under
            // the destination.
            var target = Path.Combine(destination, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
            // Each subfolder, the destination included, is created before its first file is
            // copied. Source folders that hold no files are not recreated.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            count++;
        }

        // Only files are counted; this is the figure shown in the copy message.
        return count;
    }

    /// <summary>
    /// Runs one optional step. Any exception becomes a warning prefixed with failed, and done is
    /// added only when the step returns normally.
    /// </summary>
    private static void Try(DesktopInstallResult result, string done, string failed, Action step)
    {
        try
        {
            step();
            result.Messages.Add(done);
        }
        catch (Exception exception)
        {
            result.Warnings.Add($"{failed}: {exception.Message}");
        }
    }
}
