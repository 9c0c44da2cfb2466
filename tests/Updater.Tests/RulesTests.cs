using jalsaTix.Updater;
using jalsaTix.Updater.Contract;
using Xunit;

namespace Updater.Tests;

public class UpdaterRulesTests
{
    /// <summary>
    /// Checks run in this order: app exited, installer verified, no other instance, not shutting
    /// down, app still present, installer not busy. Each row fails one check while all earlier ones
    /// pass; the last row passes every check and gets null.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, true, false, true, "appDidNotExit")]
    [InlineData(true, false, true, true, false, true, "verifyFailed")]
    [InlineData(true, true, true, true, false, true, "otherInstance")]
    [InlineData(true, true, false, true, false, true, "shuttingDown")]
    [InlineData(true, true, false, false, false, true, "appRemoved")]
    [InlineData(true, true, false, false, true, true, "installerBusy")]
    [InlineData(true, true, false, false, true, false, null)]
    public void OutcomeBeforeInstall_FirstFailingCheckWins(
        bool appExited, bool verified, bool other, bool shuttingDown, bool appExists, bool busy, string expected)
    {
        Assert.Equal(expected, UpdaterRules.OutcomeBeforeInstall(appExited, verified, other, shuttingDown, appExists, busy));
    }

    /// <summary>
    /// Reboot codes 3010 and 1641 never relaunch, even with always and activated. Skipped, timeout
    /// and appRemoved never relaunch either. Otherwise "always" or activation relaunches, and once
    /// past the timeout only activation does.
    /// </summary>
    [Theory]
    [InlineData(true, true, "skipped", null, false, false)]
    [InlineData(true, true, "timeout", null, true, false)]
    [InlineData(true, true, "appRemoved", null, false, false)]
    [InlineData(true, true, "msiexecExited", 3010, false, false)]
    [InlineData(true, true, "msiexecExited", 1641, false, false)]
    [InlineData(true, false, "msiexecExited", 0, false, true)]
    [InlineData(true, false, "verifyFailed", null, false, true)]
    [InlineData(false, false, "msiexecExited", 0, false, false)]
    [InlineData(false, true, "msiexecExited", 0, false, true)]
    [InlineData(true, false, "msiexecExited", 0, true, false)]
    [InlineData(false, true, "msiexecExited", 0, true, true)]
    public void ShouldRelaunch(bool always, bool activated, string outcome, int? msiExitCode, bool pastTimeout, bool expected)
    {
        Assert.Equal(expected, UpdaterRules.ShouldRelaunch(always, activated, outcome, msiExitCode, pastTimeout));
    }

    /// <summary>
    /// Only msiexec exit code 0 counts as installed without a reboot.
    /// </summary>
    [Theory]
    [InlineData("msiexecExited", 0, true)]
    [InlineData("msiexecExited", 3010, false)]
    [InlineData("msiexecNotStarted", null, false)]
    public void IsInstalledWithoutReboot(string outcome, int? msiExitCode, bool expected)
    {
        Assert.Equal(expected, UpdaterRules.IsInstalledWithoutReboot(outcome, msiExitCode));
    }
}

public sealed class PlanReaderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("plan").FullName, InstallContractJson.PlanFileName);

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path), true);

    /// <summary>A plan the reader accepts, its files under <paramref name="folder"/>.</summary>
    internal static InstallPlan ValidPlan(string folder) => new()
    {
        Format = InstallPlan.CurrentFormat,
        Mode = InstallModes.Now,
        App = new InstallPlanApp { Pid = 42, StartTimeUtcTicks = 638000000000000000, Exe = @"C:\App\jalsaTix.WinUI.exe", InstallFolder = @"C:\App\" },
        Installer = new InstallPlanInstaller { Path = folder + "jalsaTix-1.1.0.0.msi", Size = 5, Sha256 = new string('a', 64) },
        CurrentVersion = "1.0.0.0",
        TargetVersion = "1.1.0.0",
        RelaunchAlways = true,
        MsiLog = folder + "install-1.1.0.0.log",
        Result = folder + InstallContractJson.ResultFileName,
        UpdaterLog = folder + "updater.log",
    };

    /// <summary>
    /// The error names the first field that fails. An unchanged plan reads back with an empty
    /// error. The rejected values show the limits: format 2, pid 0, size 0, a three-character hash,
    /// two-part or zero-padded versions, SkipSeconds 11, a relative installer path, a result file
    /// outside the plan folder, and a fake run of 121 seconds.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("format", "format")]
    [InlineData("mode", "mode")]
    [InlineData("pid", "app")]
    [InlineData("folderWithoutBackslash", "app.installFolder")]
    [InlineData("exeOutsideFolder", "app.exe")]
    [InlineData("size", "installer")]
    [InlineData("sha256", "installer.sha256")]
    [InlineData("currentVersion", "currentVersion")]
    [InlineData("targetVersion", "targetVersion")]
    [InlineData("skipSeconds", "skipSeconds")]
    [InlineData("relativeInstaller", "installer.path")]
    [InlineData("resultElsewhere", "result")]
    [InlineData("fake", "fake")]
    public void ReadPlan_ReportsTheFirstBadField(string broken, string expected)
    {
        var plan = ValidPlan(@"C:\Updates\");
        switch (broken)
        {
            case "format": plan.Format = 2; break;
            case "mode": plan.Mode = "Now"; break;
            case "pid": plan.App.Pid = 0; break;
            case "folderWithoutBackslash": plan.App.InstallFolder = @"C:\App"; break;
            case "exeOutsideFolder": plan.App.Exe = @"C:\Other\jalsaTix.WinUI.exe"; break;
            case "size": plan.Installer.Size = 0; break;
            case "sha256": plan.Installer.Sha256 = "abc"; break;
            case "currentVersion": plan.CurrentVersion = "1.0"; break;
            case "targetVersion": plan.TargetVersion = "1.01.0.0"; break;
            case "skipSeconds": plan.SkipSeconds = 11; break;
            case "relativeInstaller": plan.Installer.Path = @"Updates\setup.msi"; break;
            case "resultElsewhere": plan.Result = @"C:\Temp\install-result.json"; break;
            case "fake": plan.Fake = new InstallPlanFake { ExitCode = 0, Seconds = 121 }; break;
        }

        InstallContractJson.WritePlan(plan, _path);
        var read = InstallContractJson.ReadPlan(_path, out string error);

        Assert.Equal(expected, error);
        // A plan is returned exactly when the error is empty.
        Assert.Equal(expected.Length == 0, read != null);
    }

    [Theory]
    [InlineData(null, "file")]
    [InlineData("{\"format\":", "json")]
    [InlineData("null", "json")]
    public void ReadPlan_UnreadableFile(string content, string expected)
    {
        // Null content means no file is written, which reports "file". Truncated JSON and a
        // literal null both report "json".
        if (content != null) File.WriteAllText(_path, content);
        Assert.Null(InstallContractJson.ReadPlan(_path, out string error));
        Assert.Equal(expected, error);
    }
}
