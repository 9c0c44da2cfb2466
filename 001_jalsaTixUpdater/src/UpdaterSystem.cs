/*
 * Carries out the updater's operating-system work over Win32 and .NET: the clock and waits,
 * opening the running app by PID with a start-time check, counting other app instances in this
 * session, and detecting session shutdown or a busy Windows Installer. It also starts msiexec and
 * the app. Process handles opened here are owned and disposed by AppProcess or InstallerProcess,
 * which wait through the shared WaitFor.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;

namespace jalsaTix.Updater
{
    internal sealed class UpdaterSystem : IUpdaterSystem
    {
        private const string AppProcessName = "jalsaTix.WinUI";
        /// <summary>
        /// Windows Installer holds this named mutex while an installation runs. The Global prefix
        /// makes the lookup span sessions.
        /// </summary>
        private const string InstallerMutexName = @"Global\_MSIExecute";

        public DateTime UtcNow => DateTime.UtcNow;

        public bool Wait(WaitHandle signal, TimeSpan timeout)
        {
            if (signal == null)
            {
                // Без дескриптора это просто пауза.
                if (timeout > TimeSpan.Zero)
                {
                    Thread.Sleep(timeout);
                }

                // The result is reported as not signaled, like a WaitOne that timed out.
                return false;
            }

            return signal.WaitOne(timeout);
        }

        public AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process, out string detail)
        {
            process = null;
            detail = string.Empty;
            // Only limited-query and synchronize rights are requested, which is enough to read the
            // start time and wait for exit.
            SafeKernelHandle handle = NativeMethods.OpenProcess(
                NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION | NativeMethods.SYNCHRONIZE, false, pid);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                // ERROR_INVALID_PARAMETER from OpenProcess means no process has this PID. Other
                // errors, such as access denied, leave the state unknown and return Failed.
                if (error == NativeMethods.ERROR_INVALID_PARAMETER)
                {
                    detail = "процесса нет";
                    return AppOpenStatus.Gone;
                }

                detail = "OpenProcess code=" + error.ToString(CultureInfo.InvariantCulture);
                return AppOpenStatus.Failed;
            }

            if (!NativeMethods.GetProcessTimes(handle, out NativeMethods.FileTime creation, out _, out _, out _))
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                detail = "GetProcessTimes code=" + error.ToString(CultureInfo.InvariantCulture);
                return AppOpenStatus.Failed;
            }

            // A PID can be reused after a process exits, so the creation time must be within one
            // second of the recorded start. Otherwise the PID belongs to another process, and the
            // app counts as gone.
            if (!StartTimes.Matches(DateTime.FromFileTimeUtc(creation.ToInt64()).Ticks, startTimeUtcTicks))
            {
                handle.Dispose();
                detail = "PID занят другим процессом";
                return AppOpenStatus.Gone;
            }

            // Ownership of the handle moves to AppProcess, and the caller disposes it.
            process = new AppProcess(handle);
            return AppOpenStatus.Running;
        }

        public int CountOtherInstances(string installFolder, string appExe)
        {
            int session;
            using (Process self = Process.GetCurrentProcess())
            {
                session = self.SessionId;
            }

            int count = 0;
            // Candidates are only processes with the app's name in this updater's session. The
            // using disposes each Process object.
            foreach (Process candidate in Process.GetProcessesByName(AppProcessName))
            {
                using (candidate)
                {
                    try
                    {
                        if (candidate.SessionId != session)
                        {
                            continue;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // SessionId throws InvalidOperationException once the process has exited,
                        // so such a candidate is skipped.
                        continue;
                    }

                    switch (TryGetImagePath(candidate.Id, out string image))
                    {
                        // Закрылся после снапшота — не считаем.
                        case ImageLookup.Exited:
                            continue;
                        // Не выяснили — осторожно считаем экземпляром.
                        case ImageLookup.Unknown:
                            count++;
                            continue;
                    }

                    // Наш экземпляр — образ внутри каталога установки или тот же
                    // файл, что и приложение.
                    if (InstallPaths.IsInside(image, installFolder) || FileIdentity.AreSame(image, appExe))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        public bool IsShuttingDown()
        {
            // SM_SHUTTINGDOWN is nonzero while the current session is shutting down.
            return NativeMethods.GetSystemMetrics(NativeMethods.SM_SHUTTINGDOWN) != 0;
        }

        public bool IsInstallerBusy()
        {
            // Открываем только с правом Synchronize: достаточно узнать, что
            // мьютекс установщика существует.
            try
            {
                if (Mutex.TryOpenExisting(InstallerMutexName, MutexRights.Synchronize, out Mutex busy))
                {
                    busy.Dispose();
                    return true;
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Видно, что мьютекс есть, но к нашему уровню доступа нет.
                return true;
            }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        internal static string MsiexecPath()
        {
            // The path is built from the system directory, so a msiexec.exe elsewhere on the
            // search path is not picked.
            return Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        }

        public IInstallerProcess StartMsiexec(string arguments, string workingDirectory)
        {
            // Запуск напрямую (без cmd.exe): аргументы не разбираются дважды,
            // а получающийся идентификатор — настоящий PID инсталлятора.
            string exe = MsiexecPath();
            // The command line starts with the quoted program path as its first token, as Windows
            // command lines expect. Arguments are appended verbatim, so the caller must quote
            // them.
            SafeKernelHandle handle = NativeProcess.Start(
                exe, "\"" + exe + "\" " + arguments, workingDirectory,
                NativeProcess.CreateNoWindow, out int processId);
            return new InstallerProcess(handle, processId);
        }

        public bool StartApp(string exe, string arguments, string workingDirectory, out string detail)
        {
            detail = string.Empty;
            try
            {
                // Разрешаем запущенному приложению вывести своё окно на передний план.
                NativeMethods.AllowSetForegroundWindow(NativeMethods.ASFW_ANY);

                // UseShellExecute starts exe through the shell, and the method returns without
                // waiting for the app.
                var start = new ProcessStartInfo(exe)
                {
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = workingDirectory,
                };
                // With shell execution, Process.Start returns null when no new process resource is
                // started. A null in using is allowed, and success is reported either way.
                using (Process started = Process.Start(start))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                string kind = ex.GetType().Name;
                var win32 = ex as Win32Exception;
                // Detail is the exception type name, plus the native error code when the exception
                // is a Win32Exception.
                detail = kind + (win32 != null ? " code=" + win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture) : string.Empty);
                return false;
            }
        }

        /// <summary>
        /// Found gives a usable path. Exited means the process is gone. Unknown means it could not
        /// be inspected.
        /// </summary>
        internal enum ImageLookup
        {
            Found,
            Exited,
            Unknown,
        }

        internal static ImageLookup TryGetImagePath(int pid, out string image)
        {
            image = null;
            using (SafeKernelHandle handle = NativeMethods.OpenProcess(
                NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION | NativeMethods.SYNCHRONIZE, false, pid))
            {
                if (handle.IsInvalid)
                {
                    // This reads the error the same way as OpenApp: an invalid parameter means the
                    // PID no longer exists.
                    return Marshal.GetLastWin32Error() == NativeMethods.ERROR_INVALID_PARAMETER
                        ? ImageLookup.Exited
                        : ImageLookup.Unknown;
                }

                // Дескриптор открылся, но процесс уже завершился.
                if (NativeMethods.WaitForSingleObject(handle, 0) == NativeMethods.WAIT_OBJECT_0)
                {
                    return ImageLookup.Exited;
                }

                // 32768 characters covers the longest extended-length Windows path. Length goes in
                // as the capacity and comes back as the number of characters written.
                var buffer = new StringBuilder(32768);
                int length = buffer.Capacity;
                if (!NativeMethods.QueryFullProcessImageNameW(handle, 0, buffer, ref length))
                {
                    return ImageLookup.Unknown;
                }

                image = buffer.ToString();
                return ImageLookup.Found;
            }
        }

        private static bool WaitFor(SafeKernelHandle handle, TimeSpan timeout)
        {
            // The timeout is clamped to 0 through uint.MaxValue-1 milliseconds because
            // uint.MaxValue means INFINITE. A negative timeout becomes an immediate poll, and
            // TimeSpan.MaxValue becomes a finite wait of about 49.7 days.
            uint milliseconds = (uint)Math.Min(Math.Max(0, timeout.TotalMilliseconds), uint.MaxValue - 1);
            uint result = NativeMethods.WaitForSingleObject(handle, milliseconds);
            if (result == NativeMethods.WAIT_OBJECT_0)
            {
                return true;
            }

            if (result == NativeMethods.WAIT_TIMEOUT)
            {
                return false;
            }

            // Any other result, such as WAIT_FAILED, is raised as a Win32Exception carrying the
            // last error.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private sealed class AppProcess : IAppProcess
        {
            private readonly SafeKernelHandle _handle;

            public AppProcess(SafeKernelHandle handle)
            {
                _handle = handle;
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                return WaitFor(_handle, timeout);
            }

            public void Dispose()
            {
                _handle.Dispose();
            }
        }

        /// <summary>
        /// Owns the msiexec process handle together with the process ID reported when it started.
        /// </summary>
        private sealed class InstallerProcess : IInstallerProcess
        {
            private readonly SafeKernelHandle _process;
            public int Id { get; }

            public InstallerProcess(SafeKernelHandle process, int id)
            {
                _process = process;
                Id = id;
            }

            public int ExitCode
            {
                get
                {
                    // GetExitCodeProcess reports STILL_ACTIVE while the process runs, so read
                    // ExitCode only after WaitForExit has returned true.
                    if (!NativeMethods.GetExitCodeProcess(_process, out uint code))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    // The unsigned code is reinterpreted, so values above int.MaxValue, such as
                    // HRESULT-style codes, come out negative.
                    return (int)code;
                }
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                return WaitFor(_process, timeout);
            }

            public void Dispose()
            {
                _process.Dispose();
            }
        }
    }
}
