/*
 * Runs the updater's apply and rollback paths on a throwaway installation and checks its
 * command-line parsing. Each test gets a root folder holding an install directory seeded with an
 * old program and library. Package writes zip packages into the same root, and Sha256 gives the
 * digest the apply command expects, so a test changes only the piece it wants to fail. Apply
 * records its result in a state file under the local application data folder, from which the tests
 * read the backup path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using DrataBex.Desk.Updater;

namespace DrataBex.Desk.Updater.Tests;

public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _install;

    public UpdaterTests()
    {
        // Seeded with the old program and an extra library so a replace can be told apart from a
        // merge: old.dll must vanish after apply and return after rollback.
        _install = Path.Combine(_root, "Desk");
        Directory.CreateDirectory(_install);
        File.WriteAllText(Path.Combine(_install, "DrataBex.Desk.exe"), "old build");
        File.WriteAllText(Path.Combine(_install, "old.dll"), "old library");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Package(params (string Name, string Text)[] entries)
    {
        string path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        // The archive is disposed before the path is returned, so its central directory is written
        // and the file is a complete zip.
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach ((string name, string text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return path;
    }

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        // BitConverter formats the digest as upper-case hex pairs joined by dashes.
        return BitConverter.ToString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Builds a full apply command in which the hash defaults to the package's real digest and the
    /// process id to 0, so only the piece under test can fail.
    /// </summary>
    private UpdateCommand ApplyCommand(string package, string? hash = null, int processId = 0) => UpdateCommand.Parse(
        ["--process-id", processId.ToString(), "--install-directory", _install, "--package-path", package,
         "--expected-sha256", hash ?? Sha256(package), "--target-version", "2.0.0"]);

    private string Installed(string name) => File.ReadAllText(Path.Combine(_install, name));

    [Fact]
    public void ApplyWaitsForTheProgramToExitThenReplacesTheInstallationKeepsABackupAndRecordsTheUpdate()
    {
        string package = Package(("DrataBex.Desk.exe", "new build"), ("lib/new.dll", "new library"));
        // The desk program, which is not the updater's child, exits a moment after it starts the updater.
        using var shell = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c 'sleep 2 >/dev/null & echo $!'")
            { UseShellExecute = false, RedirectStandardOutput = true });
        // echo $! prints the id of the backgrounded sleep, which exits about two seconds later.
        // This step needs sh on the path.
        int desk = int.Parse(shell.StandardOutput.ReadLine());

        // Execute returns only after the update is applied, so the assertions below see the
        // finished installation.
        DesktopUpdater.Execute(ApplyCommand(package, processId: desk));

        Assert.Equal("new build", Installed("DrataBex.Desk.exe"));
        Assert.Equal("new library", Installed("lib/new.dll"));
        // The old library is gone, so the install directory is replaced as a whole rather than
        // overlaid.
        Assert.False(File.Exists(Path.Combine(_install, "old.dll")));
        // The state file lives in a fixed per-user folder shared by all tests and runs. Its
        // backupPath names a folder whose app subfolder holds the previous files.
        string state = File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVARIA", "GALRODOR.Desktop", "last-update.json"));
        Assert.Contains("\"installedVersion\": \"2.0.0\"", state);
        string backup = System.Text.RegularExpressions.Regex.Match(state, "\"backupPath\": \"([^\"]+)\"").Groups[1].Value;
        Assert.Equal("old library", File.ReadAllText(Path.Combine(backup, "app", "old.dll")));
    }

    [Fact]
    public void RollbackRestoresABackupFromTheBackupRoot()
    {
        // Applying first makes the state file name a backup the updater itself created.
        DesktopUpdater.Execute(ApplyCommand(Package(("DrataBex.Desk.exe", "new build"))));
        string state = File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVARIA", "GALRODOR.Desktop", "last-update.json"));
        string backup = System.Text.RegularExpressions.Regex.Match(state, "\"backupPath\": \"([^\"]+)\"").Groups[1].Value;

        // Mode is given in lower case here and with a capital in the failure test, and both are
        // accepted.
        DesktopUpdater.Execute(UpdateCommand.Parse(["--install-directory", _install, "--mode", "rollback", "--backup-path", backup]));

        Assert.Equal("old build", Installed("DrataBex.Desk.exe"));
        Assert.Equal("old library", Installed("old.dll"));
    }

    [Fact]
    public void FailedStepsLeaveTheInstallationInPlace()
    {
        string unsafePackage = Package(("DrataBex.Desk.exe", "new build"), ("../escaped.dll", "outside"));
        // An entry that climbs out of the install directory is refused, and nothing lands beside
        // the root.
        Assert.Contains("unsafe path", Assert.Throws<InvalidDataException>(() => DesktopUpdater.Execute(ApplyCommand(unsafePackage))).Message);
        Assert.False(File.Exists(Path.Combine(_root, "escaped.dll")));

        string package = Package(("DrataBex.Desk.exe", "new build"));
        // An expected hash that does not match the package is refused with a message naming
        // SHA-256.
        Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => DesktopUpdater.Execute(ApplyCommand(package, new string('0', 64)))).Message);

        string noApplication = Package(("readme.txt", "no program"));
        // A package without the program executable is refused with a message naming it.
        Assert.Contains("DrataBex.Desk.exe", Assert.Throws<InvalidDataException>(() => DesktopUpdater.Execute(ApplyCommand(noApplication))).Message);

        // A folder laid out like a backup, but outside the updater's backup root, is refused for
        // rollback even though it holds the program.
        string outside = Path.Combine(_root, "elsewhere");
        Directory.CreateDirectory(Path.Combine(outside, "app"));
        File.WriteAllText(Path.Combine(outside, "app", "DrataBex.Desk.exe"), "planted");
        Assert.Throws<InvalidOperationException>(() => DesktopUpdater.Execute(
            UpdateCommand.Parse(["--install-directory", _install, "--mode", "Rollback", "--backup-path", outside])));

        Assert.Equal("old build", Installed("DrataBex.Desk.exe"));
        Assert.Equal("old library", Installed("old.dll"));
        // Apart from the planted folder, the root holds only the install directory, so the failed
        // runs leave no extracted or backup folders under it.
        Assert.Single(Directory.GetDirectories(_root), d => !d.EndsWith("elsewhere"));
    }

    [Theory]
    [InlineData("--package-path", "p.zip", "--expected-sha256", "ab", "--target-version", "2")]
    [InlineData("--install-directory", "x", "--package-path", "p.zip", "--target-version", "2")]
    [InlineData("--install-directory", "x", "--mode", "Rollback")]
    [InlineData("--install-directory", "x", "--mode", "Sideways")]
    [InlineData("--install-directory", "x", "--process-id", "abc")]
    [InlineData("--install-directory", "--launch-after-update")]
    [InlineData("--install-directory", "x", "--colour", "blue")]
    public void BadArgumentsAreRefusedWithAMessage(params string[] args)
    {
        // The cases in order are: no install directory, no hash, rollback without a backup path,
        // an unknown mode, a non-numeric process id, an option whose value is missing, and an
        // unknown option.
        Assert.NotEmpty(Assert.Throws<ArgumentException>(() => UpdateCommand.Parse(args)).Message);
    }

    [Fact]
    public void OptionsAreReadByName()
    {
        // Options may come in any order, and --launch-after-update takes no value. The hash is
        // kept as given, dash included, and Mode defaults to Apply.
        UpdateCommand command = UpdateCommand.Parse(["--launch-after-update", "--process-id", "42", "--install-directory", "d",
            "--package-path", "p.zip", "--expected-sha256", "AB-CD", "--target-version", "2.1", "--application-file-name", "Other.exe"]);

        Assert.Equal((42, "d", "Other.exe", UpdateMode.Apply, "p.zip", "AB-CD", "2.1", true),
            (command.ProcessId, command.InstallDirectory, command.ApplicationFileName, command.Mode, command.PackagePath,
             command.ExpectedSha256, command.TargetVersion, command.LaunchAfterUpdate));
    }
}
