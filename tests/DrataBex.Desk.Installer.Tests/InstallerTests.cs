using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;

namespace DrataBex.Desk.Installer.Tests;

public sealed class InstallerTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string? _runValue = Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("DrataBex.Desk") as string;

    public InstallerTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "payload", "Desktop", "lib"));
        File.WriteAllText(Path.Combine(_root, "payload", "Desktop", "DrataBex.Desk.exe"), "new program");
        File.WriteAllText(Path.Combine(_root, "payload", "Desktop", "lib", "new.dll"), "new library");
    }

    public void Dispose()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (_runValue is null) key.DeleteValue("DrataBex.Desk", throwOnMissingValue: false);
        else key.SetValue("DrataBex.Desk", _runValue);
        Directory.Delete(_root, recursive: true);
    }

    private DesktopInstallPlan Plan() => new()
    {
        PayloadRoot = Path.Combine(_root, "payload"),
        InstallRoot = Path.Combine(_root, "DrataBex"),
        SettingsPath = Path.Combine(_root, "user", "settings.json"),
        LaunchAfterInstall = false,
    };

    private static Task<DesktopInstallResult> Run(DesktopInstallPlan plan) =>
        new DesktopInstallWorkflow().ExecuteAsync(plan, new Progress<string>(), CancellationToken.None);

    [Fact]
    public async Task AFreshInstallCopiesThePayloadWritesSettingsAndAutostart()
    {
        var plan = Plan();
        plan.EnableAutoStart = true;
        plan.PollingSeconds = 30;
        plan.KioskLoginPassword = " secret ";
        plan.ExternalWebPageUrl = "https://display.example/board";

        var result = await Run(plan);

        Assert.Equal("new library", File.ReadAllText(Path.Combine(plan.DesktopInstallDir, "lib", "new.dll")));
        using var settings = JsonDocument.Parse(File.ReadAllText(plan.SettingsPath));
        Assert.Equal((30, " secret ", "https://display.example/board", "Eastern Standard Time"),
            (settings.RootElement.GetProperty("PollingSeconds").GetInt32(), settings.RootElement.GetProperty("KioskLoginPassword").GetString(),
             settings.RootElement.GetProperty("ExternalWebPageUrl").GetString(), settings.RootElement.GetProperty("ReportTimeZoneId").GetString()));
        Assert.Equal($"\"{plan.ExistingExecutablePath}\" --autostart", Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("DrataBex.Desk"));
        Assert.Contains("Start with Windows enabled for the current user.", result.Messages);
        // Under Mono the shortcut helper cannot create WScript.Shell: a warning, and the install goes on.
        Assert.Contains(result.Warnings, w => w.StartsWith("Start Menu shortcut was not created"));
        Assert.Contains(result.Warnings, w => w.StartsWith("Desktop shortcut was not created"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnUpgradeOrReinstallBacksUpAndReplacesTheFilesAndKeepsSettingsAndAutostart(bool programFound)
    {
        var plan = Plan();
        Directory.CreateDirectory(plan.DesktopInstallDir);
        if (programFound) File.WriteAllText(plan.ExistingExecutablePath, "old program");
        File.WriteAllText(Path.Combine(plan.DesktopInstallDir, "old.dll"), "old library");
        Directory.CreateDirectory(Path.GetDirectoryName(plan.SettingsPath)!);
        File.WriteAllText(plan.SettingsPath, """{"PollingSeconds":99,"DeviceId":"kept"}""");
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue("DrataBex.Desk", "\"C:\\Old\\DrataBex.Desk.exe\" --autostart");
        // The maintenance view hides the autostart box, which stays unticked.
        plan.WriteSettings = false;

        var result = await Run(plan);

        Assert.Equal("new program", File.ReadAllText(plan.ExistingExecutablePath));
        Assert.False(File.Exists(Path.Combine(plan.DesktopInstallDir, "old.dll")));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(plan.InstallRoot, "Backups")));
        Assert.Equal("old library", File.ReadAllText(Path.Combine(backup, "old.dll")));
        Assert.Equal("""{"PollingSeconds":99,"DeviceId":"kept"}""", File.ReadAllText(plan.SettingsPath));
        Assert.Contains("Existing shortcuts and autostart now open the new install.", result.Messages);
        Assert.DoesNotContain(result.Messages, m => m.StartsWith("Start with Windows"));
        Assert.Equal($"\"{plan.ExistingExecutablePath}\" --autostart", Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("DrataBex.Desk"));
    }

    [Fact]
    public async Task WritingSettingsKeepsValuesTheInstallerDoesNotOwn()
    {
        var plan = Plan();
        Directory.CreateDirectory(Path.GetDirectoryName(plan.SettingsPath)!);
        File.WriteAllText(plan.SettingsPath, """{"LicenseServiceUrl":"http://127.0.0.1:5080","PollingSeconds":99}""");

        DesktopSettingsWriter.Write(plan);

        using var settings = JsonDocument.Parse(File.ReadAllText(plan.SettingsPath));
        Assert.Equal(("http://127.0.0.1:5080", 5), (settings.RootElement.GetProperty("LicenseServiceUrl").GetString(), settings.RootElement.GetProperty("PollingSeconds").GetInt32()));
    }

    [Fact]
    public void ImportedSettingsSetWhatTheFileHoldsAndRefuseOtherFiles()
    {
        var file = Path.Combine(_root, "import.json");
        File.WriteAllText(file, """{"pollingSeconds":45,"PrinterName":"Bay","KioskMonitorIndex":1,"OpenExternalWebPageOnStartup":true,"Unknown":"x"}""");
        var plan = Plan();
        plan.KioskStationCode = "S3";

        DesktopSettingsWriter.ApplyImportedSettings(plan, file);

        Assert.Equal((45, "Bay", 1, true, "S3", "Eastern Standard Time"),
            (plan.PollingSeconds, plan.PrinterName, plan.KioskMonitorIndex, plan.OpenExternalWebPageOnStartup, plan.KioskStationCode, plan.ReportTimeZoneId));

        foreach (var (text, message) in new[] { ("[1,2]", "must hold one JSON object"), ("{\"PollingSeconds\":", "not valid JSON"), ("{\"PrinterName\":\"B\",\"PollingSeconds\":\"soon\"}", "wrong kind") })
        {
            File.WriteAllText(file, text);
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => DesktopSettingsWriter.ApplyImportedSettings(plan, file)).Message);
        }

        Assert.Equal("Bay", plan.PrinterName);
    }

    [Fact]
    public void TheMonitorListShowsEachScreenOnOneLine()
    {
        XDisplay.Open();
        using var form = new MainForm(Path.Combine(_root, "DrataBex"));
        typeof(MainForm).GetMethod("LoadDisplays", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        var selector = (ComboBox)typeof(MainForm).GetField("_displaySelector", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        var bounds = Screen.AllScreens[0].Bounds;
        Assert.Equal(Screen.AllScreens.Length, selector.Items.Count);
        Assert.Equal($"Monitor 1: {Screen.AllScreens[0].DeviceName} · {bounds.Width}x{bounds.Height}{(Screen.AllScreens[0].Primary ? " · primary" : "")} · at {bounds.Left},{bounds.Top},{bounds.Width},{bounds.Height}",
            selector.Items[0].ToString());
    }

    [Fact]
    public async Task PrerequisiteInstallersRunFromThePayloadAndAMissingOrFailingOneIsAWarning()
    {
        var plan = Plan();
        var prerequisites = Directory.CreateDirectory(Path.Combine(plan.PayloadRoot, "Prerequisites")).FullName;
        // Not a Windows program: here it runs and fails, which must not stop the install.
        File.WriteAllText(Path.Combine(prerequisites, "windowsdesktop-runtime-8.0.11-win-x64.exe"), "not a program");

        var result = await Run(plan);

        Assert.Contains(result.Warnings, w => w.StartsWith(".NET Desktop Runtime installer ended with code") || w.StartsWith(".NET Desktop Runtime installer could not run"));
        Assert.Contains(result.Warnings, w => w.StartsWith("WebView2 Runtime installer is not in the payload"));
        Assert.True(File.Exists(plan.ExistingExecutablePath));
    }
}
