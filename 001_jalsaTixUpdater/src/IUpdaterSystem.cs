using System;
using System.Threading;

namespace jalsaTix.Updater
{
    /// <summary>
    /// The operating system as the update flow sees it: clock, waits, processes and files.
    /// </summary>
    internal interface IUpdaterSystem
    {
        DateTime UtcNow { get; }

        /// <summary>True when the signal came within the timeout; a null signal only waits.</summary>
        bool Wait(WaitHandle signal, TimeSpan timeout);

        /// <summary>Opens the app process by PID, taking it only if its start time matches.</summary>
        AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process, out string detail);

        /// <summary>Other app processes of this install in the current session.</summary>
        int CountOtherInstances(string installFolder, string appExe);

        bool IsShuttingDown();

        /// <summary>Another Windows Installer session is running.</summary>
        bool IsInstallerBusy();

        bool FileExists(string path);

        /// <summary>Starts msiexec; throws Win32Exception when it cannot be started.</summary>
        IInstallerProcess StartMsiexec(string arguments, string workingDirectory);

        bool StartApp(string exe, string arguments, string workingDirectory, out string detail);
    }

    internal enum AppOpenStatus
    {
        Running,
        Gone,
        Failed,
    }

    internal interface IAppProcess : IDisposable
    {
        bool WaitForExit(TimeSpan timeout);
    }

    internal interface IInstallerProcess : IDisposable
    {
        int Id { get; }

        /// <summary>Valid once WaitForExit has returned true.</summary>
        int ExitCode { get; }

        bool WaitForExit(TimeSpan timeout);
    }
}
