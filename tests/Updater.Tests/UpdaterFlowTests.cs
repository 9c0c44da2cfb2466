/*
 * Tests drive UpdaterFlow through fake system, view and instance objects that each append a short
 * string to the shared _calls list, so a test can check which steps ran and in what order. Plan
 * writes a five-byte installer into a temp folder and records its matching size and SHA-256, so
 * verification passes unless a test breaks one of them. Run builds the flow, requires exit code 0,
 * and reads back the result file the flow wrote. FakeSystem keeps its own clock and moves it
 * forward by the full timeout on every wait that doesn't succeed, so the "never exits" cases reach
 * their timeouts at once.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using jalsaTix.Updater;
using jalsaTix.Updater.Contract;
using jalsaTix.Updater.Shared;
using Xunit;

namespace Updater.Tests;

/// <summary>The helper's run, driven through IUpdaterSystem / IUpdaterView doubles.</summary>
public sealed class UpdaterFlowTests : IDisposable
{
    /// <summary>
    /// A unique temp folder is created for each test instance, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("updater").FullName;
    private readonly List<string> _calls = new();
    private readonly FakeSystem _system;
    private readonly FakeView _view;
    private readonly FakeInstance _instance;

    public UpdaterFlowTests()
    {
        _system = new FakeSystem(_calls);
        _view = new FakeView(_calls);
        _instance = new FakeInstance(_calls);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private InstallPlan Plan()
    {
        byte[] msi = { 1, 2, 3, 4, 5 };
        var plan = PlanReaderTests.ValidPlan(_dir + Path.DirectorySeparatorChar);
        File.WriteAllBytes(plan.Installer.Path, msi);
        plan.Installer.Size = msi.Length;
        // The installer is declared as 5 bytes with the uppercase hex digest of exactly those
        // bytes, so the real installer passes verification.
        plan.Installer.Sha256 = Convert.ToHexString(SHA256.HashData(msi));
        return plan;
    }

    private InstallResult Run(InstallPlan plan)
    {
        // Every run below, including failed installs, must return 0, because the outcome is
        // reported in the result file and not in the exit code.
        Assert.Equal(0, new UpdaterFlow(plan, new UpdaterLog(plan.UpdaterLog), _system, _view).Run(_instance, string.Empty));
        return InstallContractJson.ReadResult(plan.Result);
    }

    [Fact]
    public void GoodPlan_InstallsThenReleasesThenRelaunches()
    {
        var plan = Plan();
        var result = Run(plan);

        Assert.Equal((InstallOutcomes.MsiexecExited, 0), (result.Outcome, result.MsiExitCode));
        // "run" is filtered out because FakeView.Run logs it before running the work. The relaunch
        // shows as "start " because the app is started with empty arguments.
        Assert.Equal(new[] { "waiting", "installing", "msiexec " + UpdaterFlow.MsiexecArguments(plan), "release", "start " },
            _calls.Where(c => c != "run").ToArray());
        Assert.Contains(plan.Installer.Path, UpdaterFlow.MsiexecArguments(plan));
    }

    [Theory]
    [InlineData("size")]
    [InlineData("sha256")]
    public void InstallerMismatch_GivesVerifyFailed_WithoutMsiexec(string broken)
    {
        var plan = Plan();
        // Size++ declares 6 bytes against the 5 on disk. The other case replaces the digest with
        // 64 zero characters.
        if (broken == "size") plan.Installer.Size++;
        else plan.Installer.Sha256 = new string('0', 64);

        Assert.Equal(InstallOutcomes.VerifyFailed, Run(plan).Outcome);
        Assert.DoesNotContain(_calls, c => c.StartsWith("msiexec"));
    }

    [Theory]
    [InlineData(UpdaterRules.RebootRequiredCode)]
    [InlineData(UpdaterRules.RestartInitiatedCode)]
    public void RebootCode_ShowsRebootRequired_WithoutRelaunch(int code)
    {
        // The fake installer process exits at once with this code, and both reboot codes must end
        // on the RebootRequired screen.
        _system.MsiExit = code;
        Assert.Equal(code, Run(Plan()).MsiExitCode);
        Assert.Equal("final RebootRequired", _calls.Last());
        Assert.DoesNotContain(_calls, c => c.StartsWith("start"));
    }

    [Fact]
    public void Skip_StartsAppWithSkipArgument_WithoutInstalling()
    {
        var plan = Plan();
        plan.Mode = InstallModes.Startup;
        plan.SkipSeconds = 10;
        // FakeView raises SkipRequested from inside ShowSkipButton, so the skip is taken the first
        // time the button is offered.
        _view.SkipOnOffer = true;

        Assert.Equal(InstallOutcomes.Skipped, Run(plan).Outcome);
        Assert.Equal("start " + UpdaterNames.SkipPendingUpdateArgument, _calls.Last());
        Assert.DoesNotContain(_calls, c => c.StartsWith("msiexec"));
    }

    [Fact]
    public void AppThatNeverExits_GivesAppDidNotExit()
    {
        // OpenApp then hands back a process with no exit code, whose WaitForExit uses up each
        // timeout and returns false.
        _system.AppExits = false;
        Assert.Equal(InstallOutcomes.AppDidNotExit, Run(Plan()).Outcome);
        Assert.DoesNotContain(_calls, c => c.StartsWith("msiexec") || c.StartsWith("start"));
    }

    [Fact]
    public void InstallerThatNeverExits_ShowsSlowInstall_ThenTimeout()
    {
        // With no exit code, every wait for msiexec moves the clock forward. The flow shows the
        // slow notice, still releases the instance, and only then shows the Timeout screen.
        _system.MsiExit = null;
        Assert.Equal(InstallOutcomes.Timeout, Run(Plan()).Outcome);
        Assert.Equal(new[] { "slow", "release", "final Timeout" }, _calls.TakeLast(3));
    }

    [Fact]
    public void MsiexecThatCannotStart_RecordsItsWin32Error()
    {
        // StartMsiexec throws Win32Exception(2), and that error number must reach the result's
        // Win32Error.
        _system.StartError = 2;
        var result = Run(Plan());
        Assert.Equal((InstallOutcomes.MsiexecNotStarted, 2), (result.Outcome, result.Win32Error));
    }

    [Fact]
    public void SecondHelper_ExitsWithCode3_WithoutWindow()
    {
        var plan = Plan();
        // With no instance and a non-empty second argument, the flow returns 3 before touching the
        // view, so not even "run" is logged.
        Assert.Equal(3, new UpdaterFlow(plan, new UpdaterLog(plan.UpdaterLog), _system, _view).Run(null, "already-running"));
        Assert.Empty(_calls);
    }

    private sealed class FakeSystem(List<string> calls) : IUpdaterSystem
    {
        public bool AppExits = true;
        public int? MsiExit = 0;
        public int? StartError;

        /// <summary>
        /// The clock moves only through Wait and WaitForExit, never with real time.
        /// </summary>
        public DateTime UtcNow { get; private set; } = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public bool Wait(WaitHandle signal, TimeSpan timeout)
        {
            // WaitOne(0) checks the handle without blocking. A set signal returns true with no
            // time passing; otherwise the whole timeout is used up at once.
            if (signal != null && signal.WaitOne(0)) return true;
            UtcNow += timeout;
            return false;
        }

        public AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process, out string detail)
        {
            detail = string.Empty;
            // An exit code of 0 makes the app count as exited as soon as the flow waits on it.
            process = new Process(this, AppExits ? 0 : null);
            return AppOpenStatus.Running;
        }

        public int CountOtherInstances(string installFolder, string appExe) => 0;
        public bool IsShuttingDown() => false;
        public bool IsInstallerBusy() => false;
        public bool FileExists(string path) => true;

        public IInstallerProcess StartMsiexec(string arguments, string workingDirectory)
        {
            if (StartError.HasValue) throw new Win32Exception(StartError.Value);
            calls.Add("msiexec " + arguments);
            return new Process(this, MsiExit);
        }

        public bool StartApp(string exe, string arguments, string workingDirectory, out string detail)
        {
            detail = string.Empty;
            calls.Add("start " + arguments);
            return true;
        }

        /// <summary>Exits at once with the given code, or never (null) while time runs on.</summary>
        private sealed class Process(FakeSystem system, int? exitCode) : IAppProcess, IInstallerProcess
        {
            public int Id => 1;
            public int ExitCode => exitCode.Value;

            public bool WaitForExit(TimeSpan timeout)
            {
                if (exitCode.HasValue) return true;
                system.UtcNow += timeout;
                return false;
            }

            public void Dispose() { }
        }
    }

    private sealed class FakeView(List<string> calls) : IUpdaterView
    {
        public bool SkipOnOffer;
        public event Action SkipRequested;

        /// <summary>
        /// The work runs synchronously on the caller's thread after "run" is logged, so the flow's
        /// calls follow it in order.
        /// </summary>
        public void Run(Action work)
        {
            calls.Add("run");
            work();
        }

        public void ShowWaiting() => calls.Add("waiting");
        public void ShowInstalling() => calls.Add("installing");
        public void ShowSlowInstall() => calls.Add("slow");
        public void HideSkip() { }
        public void ShowActivated() => calls.Add("activated");
        public void ShowFinal(UpdaterFinalKind kind) => calls.Add("final " + kind);

        public void ShowSkipButton()
        {
            if (SkipOnOffer) SkipRequested?.Invoke();
        }
    }

    private sealed class FakeInstance(List<string> calls) : IUpdaterInstance
    {
        /// <summary>
        /// ActivateRequested is always false here, so "activated" never appears in these tests.
        /// </summary>
        public bool ActivateRequested => false;
        public void Release() => calls.Add("release");
    }
}
