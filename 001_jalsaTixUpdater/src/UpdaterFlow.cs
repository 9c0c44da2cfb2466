using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using jalsaTix.Updater.Contract;
using jalsaTix.Updater.Shared;

namespace jalsaTix.Updater
{
    /// <summary>
    /// Один проход обновления: ждёт закрытия приложения, проверяет инсталлятор, ставит его,
    /// записывает итог и решает, запускать ли приложение снова.
    /// </summary>
    internal sealed class UpdaterFlow
    {
        internal const int ExitDone = 0;
        internal const int ExitBadPlan = 1;
        /// <summary>Another helper holds this install folder; the app's launcher reads this code.</summary>
        internal const int ExitAlreadyRunning = 3;

        /// <summary>The app starts the helper and then closes; it gets this long to do so.</summary>
        internal static readonly TimeSpan AppExitTimeout = TimeSpan.FromSeconds(60);
        /// <summary>Past this the window says the installation takes longer than usual.</summary>
        internal static readonly TimeSpan SlowInstallAfter = TimeSpan.FromMinutes(2);
        /// <summary>Past this the helper stops waiting; the installation continues in Windows.</summary>
        internal static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);

        private readonly InstallPlan _plan;
        private readonly UpdaterLog _log;
        private readonly IUpdaterSystem _system;
        private readonly IUpdaterView _view;
        private readonly ManualResetEvent _skipRequested = new ManualResetEvent(false);

        public UpdaterFlow(InstallPlan plan, UpdaterLog log, IUpdaterSystem system, IUpdaterView view)
        {
            _plan = plan;
            _log = log;
            _system = system;
            _view = view;
            _view.SkipRequested += delegate { _skipRequested.Set(); };
        }

        /// <summary>
        /// Returns the process exit code; a null instance means another helper holds the folder.
        /// </summary>
        public int Run(IUpdaterInstance instance, string status)
        {
            if (instance == null)
            {
                _log.Write("already-running", status);
                return ExitAlreadyRunning;
            }

            if (status.Length != 0)
            {
                _log.Write("instance", status);
            }

            _view.Run(delegate { Work(instance); });
            return ExitDone;
        }

        private void Work(IUpdaterInstance instance)
        {
            DateTime startedAt = _system.UtcNow;
            int? msiExitCode = null;
            int? win32Error = null;
            bool waitedPastTimeout = false;
            string outcome;

            _view.ShowWaiting();
            bool appExited = WaitForApp();
            // Пропуск предлагается только после закрытия приложения: иначе запускать нечего.
            if (appExited && OfferSkip())
            {
                outcome = InstallOutcomes.Skipped;
            }
            else
            {
                outcome = UpdaterRules.OutcomeBeforeInstall(
                    appExited,
                    VerifyInstaller(),
                    _system.CountOtherInstances(_plan.App.InstallFolder, _plan.App.Exe) > 0,
                    _system.IsShuttingDown(),
                    _system.FileExists(_plan.App.Exe),
                    _system.IsInstallerBusy());
            }

            if (outcome == null)
            {
                _view.ShowInstalling();
                outcome = Install(out msiExitCode, out win32Error, out waitedPastTimeout);
            }

            _log.Write("outcome", outcome + (msiExitCode.HasValue ? " msiExitCode=" + msiExitCode.Value.ToString(CultureInfo.InvariantCulture) : string.Empty));
            WriteResult(outcome, msiExitCode, win32Error, instance.ActivateRequested, startedAt);

            // The folder is let go before the app starts, so the new app does not yield to this helper.
            instance.Release();
            Finish(outcome, msiExitCode, waitedPastTimeout, instance.ActivateRequested);
        }

        private bool WaitForApp()
        {
            AppOpenStatus status = _system.OpenApp(_plan.App.Pid, _plan.App.StartTimeUtcTicks, out IAppProcess app, out string detail);
            _log.Write("app", status + (detail.Length == 0 ? string.Empty : " " + detail));
            if (status == AppOpenStatus.Gone)
            {
                return true;
            }

            // A process that cannot be inspected is taken as still running.
            if (status != AppOpenStatus.Running)
            {
                return false;
            }

            using (app)
            {
                return app.WaitForExit(AppExitTimeout);
            }
        }

        private bool OfferSkip()
        {
            if (_plan.SkipSeconds <= 0)
            {
                return false;
            }

            _view.ShowSkipButton();
            bool skipped = _system.Wait(_skipRequested, TimeSpan.FromSeconds(_plan.SkipSeconds));
            _view.HideSkip();
            return skipped;
        }

        private bool VerifyInstaller()
        {
            try
            {
                var file = new FileInfo(_plan.Installer.Path);
                if (!file.Exists || file.Length != _plan.Installer.Size)
                {
                    _log.Write("verify", "size");
                    return false;
                }

                string actual;
                using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha256 = SHA256.Create())
                {
                    actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
                }

                bool same = string.Equals(actual, _plan.Installer.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!same)
                {
                    _log.Write("verify", "sha256");
                }

                return same;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Write("verify", ex.GetType().Name);
                return false;
            }
        }

        internal static string MsiexecArguments(InstallPlan plan)
        {
            // The helper's window is the only UI; a required reboot comes back as 3010 instead of
            // restarting Windows.
            return "/i \"" + plan.Installer.Path + "\" /qn /norestart /l*v \"" + plan.MsiLog + "\"";
        }

        private string Install(out int? msiExitCode, out int? win32Error, out bool waitedPastTimeout)
        {
            msiExitCode = null;
            win32Error = null;
            waitedPastTimeout = false;
            IInstallerProcess installer;
            if (_plan.Fake != null)
            {
                installer = new FakeInstaller(_system, _plan.Fake);
                _log.Write("fake", "exitCode=" + _plan.Fake.ExitCode.ToString(CultureInfo.InvariantCulture)
                    + " seconds=" + _plan.Fake.Seconds.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                try
                {
                    installer = _system.StartMsiexec(MsiexecArguments(_plan), Path.GetDirectoryName(_plan.Installer.Path));
                }
                catch (Win32Exception ex)
                {
                    win32Error = ex.NativeErrorCode;
                    _log.Write("msiexec", "not started code=" + ex.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
                    return InstallOutcomes.MsiexecNotStarted;
                }

                _log.Write("msiexec", "pid=" + installer.Id.ToString(CultureInfo.InvariantCulture));
            }

            using (installer)
            {
                if (!installer.WaitForExit(SlowInstallAfter))
                {
                    waitedPastTimeout = true;
                    _view.ShowSlowInstall();
                    if (!installer.WaitForExit(InstallTimeout - SlowInstallAfter))
                    {
                        return InstallOutcomes.Timeout;
                    }
                }

                msiExitCode = installer.ExitCode;
                return InstallOutcomes.MsiexecExited;
            }
        }

        private void WriteResult(string outcome, int? msiExitCode, int? win32Error, bool activated, DateTime startedAt)
        {
            var result = new InstallResult
            {
                Format = InstallResult.CurrentFormat,
                TargetVersion = _plan.TargetVersion,
                Mode = _plan.Mode,
                Outcome = outcome,
                MsiExitCode = msiExitCode,
                Win32Error = win32Error,
                Activated = activated,
                StartedAtUtc = InstallContractJson.FormatTime(startedAt),
                FinishedAtUtc = InstallContractJson.FormatTime(_system.UtcNow),
            };
            try
            {
                InstallContractJson.WriteResult(result, _plan.Result);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Write("result", "not written " + ex.GetType().Name);
            }
        }

        private void Finish(string outcome, int? msiExitCode, bool waitedPastTimeout, bool activated)
        {
            // После пропуска приложение запускается всегда, с флагом «не ставить ожидающее обновление».
            if (outcome == InstallOutcomes.Skipped)
            {
                if (!StartApp(UpdaterNames.SkipPendingUpdateArgument))
                {
                    _view.ShowFinal(UpdaterFinalKind.LaunchFailed);
                }

                return;
            }

            if (UpdaterRules.ShouldRelaunch(_plan.RelaunchAlways, activated, outcome, msiExitCode, waitedPastTimeout))
            {
                if (!StartApp(string.Empty))
                {
                    _view.ShowFinal(UpdaterRules.IsInstalledWithoutReboot(outcome, msiExitCode)
                        ? UpdaterFinalKind.RelaunchFailed
                        : UpdaterFinalKind.LaunchFailed);
                }

                return;
            }

            if (msiExitCode == UpdaterRules.RebootRequiredCode || msiExitCode == UpdaterRules.RestartInitiatedCode)
            {
                _view.ShowFinal(UpdaterFinalKind.RebootRequired);
            }
            else if (outcome == InstallOutcomes.Timeout)
            {
                _view.ShowFinal(UpdaterFinalKind.Timeout);
            }
        }

        private bool StartApp(string arguments)
        {
            bool started = _system.StartApp(_plan.App.Exe, arguments, _plan.App.InstallFolder, out string detail);
            _log.Write("relaunch", (started ? "started" : "failed " + detail) + (arguments.Length == 0 ? string.Empty : " " + arguments));
            return started;
        }

        /// <summary>
        /// Stands for msiexec when the plan asks for a simulated install: it "exits" with the
        /// plan's code after the plan's seconds, measured on the system clock.
        /// </summary>
        private sealed class FakeInstaller : IInstallerProcess
        {
            private readonly IUpdaterSystem _system;
            private readonly DateTime _exitAt;

            public FakeInstaller(IUpdaterSystem system, InstallPlanFake fake)
            {
                _system = system;
                _exitAt = system.UtcNow.AddSeconds(fake.Seconds);
                ExitCode = fake.ExitCode;
            }

            /// <summary>No process is started, so there is no PID.</summary>
            public int Id => 0;

            public int ExitCode { get; }

            public bool WaitForExit(TimeSpan timeout)
            {
                TimeSpan left = _exitAt - _system.UtcNow;
                if (left > timeout)
                {
                    _system.Wait(null, timeout);
                    return false;
                }

                _system.Wait(null, left);
                return true;
            }

            public void Dispose()
            {
            }
        }
    }
}
