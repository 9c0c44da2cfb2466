/*
 * Starts the updater helper for a pending update and reports whether it became ready. Launch
 * writes install-plan.json and copies the updater executable into a folder for the target version.
 * It then starts that copy with the plan path and polls for up to ten seconds, until the helper
 * shows as running for the install folder or the process exits. Errors from the file steps and
 * from process creation become a not-ready HelperLaunchResult, which keeps the native code when a
 * Win32Exception was thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Updater.Contract;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Подготавливает копию <c>Updater</c> для конкретной версии и ждёт рабочий сигнал готовности,
/// а не саму возможность креплению создать процесс.
/// </summary>
internal static class UpdaterLauncher
{
    /// <summary>
    /// Polled every 50 ms, so the wait makes at most about 200 readiness checks.
    /// </summary>
    internal static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(10);
    private const int PollMilliseconds = 50;
    private const uint ExitCodeAlreadyRunning = 3;

    public static HelperLaunchResult Launch(
        UpdateEnvironment env,
        UpdatePendingState pending,
        string mode)
    {
        try
        {
            // The plan must be on disk before the helper starts, since the helper's command line
            // points at that file.
            Directory.CreateDirectory(env.UpdatesDirectory);
            var plan = UpdateInstallPlanFactory.Create(env, pending, mode);
            InstallContractJson.WritePlan(plan, Path.Combine(env.UpdatesDirectory, "install-plan.json"));
            var helperExe = PrepareHelperCopy(env, pending.Version);
            return StartAndWait(env, helperExe);
        }
        catch (Win32Exception exception)
        {
            Log($"helper launch failed: {exception.GetType().Name} {exception.NativeErrorCode}");
            // This native code is what ApplyLaunchFailure receives as the launch's Win32 error;
            // the other caught exceptions give null.
            return new HelperLaunchResult(false, exception.NativeErrorCode);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            Log($"helper launch failed: {exception.GetType().Name} 0x{exception.HResult:X8}");
            return new HelperLaunchResult(false, null);
        }
    }

    private static string PrepareHelperCopy(UpdateEnvironment env, AppVersion target)
    {
        // Each version gets helper/<version>/jalsaTix.Updater.exe under the updates directory,
        // copied from the file next to the running app.
        var source = Path.Combine(env.ExeFolder, "jalsaTix.Updater.exe");
        var helperRoot = Path.Combine(env.UpdatesDirectory, "helper");
        var directory = Path.Combine(helperRoot, target.ToString());
        var exe = Path.Combine(directory, "jalsaTix.Updater.exe");
        Directory.CreateDirectory(directory);
        try
        {
            // Копия неизменна для своей версии: совпадающий размер означает ту же сборку, и
            // повторная запись копии, уже запускаемой прошлым проходом, только вызвала бы
            // отказ «файл занят».
            if (!File.Exists(exe)
                || new FileInfo(exe).Length != new FileInfo(source).Length)
            {
                File.Copy(source, exe, overwrite: true);
            }
        }
        catch (IOException) when (File.Exists(exe))
        {
            // Копия этой версии уже существует и, возможно, запущена другим проходом.
            Log("helper copy in use");
        }

        // Runs after a successful or tolerated copy. An IOException when no copy exists skips it
        // and reaches Launch as a failure.
        RemoveOtherCopies(helperRoot, directory);
        return exe;
    }

    /// <summary>
    /// Удаляет каталоги копий иных версий; «файл занят» на одной копии не должен помешать уборке остальных.
    /// </summary>
    private static void RemoveOtherCopies(string helperRoot, string keepDirectory)
    {
        foreach (var directory in Directory.EnumerateDirectories(helperRoot))
        {
            // EnumerateDirectories returns paths built from helperRoot, so they compare equal to
            // keepDirectory, which was built the same way; case is ignored, as in Windows paths.
            if (string.Equals(directory, keepDirectory, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                Log("helper copy cleanup failed: " + exception.GetType().Name);
            }
        }
    }

    private static HelperLaunchResult StartAndWait(
        UpdateEnvironment env, string helperExe)
    {
        var planPath = Path.Combine(env.UpdatesDirectory, "install-plan.json");
        // Both paths are quoted so spaces survive, and the working directory is the copy's own
        // folder.
        var commandLine = $"\"{helperExe}\" --plan \"{planPath}\"";
        var process = CreateProcess(
            helperExe, commandLine, Path.GetDirectoryName(helperExe)!);
        try
        {
            // Readiness is read from the gate for the install folder, not for the helper copy's
            // folder.
            var installFolder = UpdateInstallPlanFactory.InstallFolderOf(env);
            var deadline = Stopwatch.StartNew();
            while (deadline.Elapsed < ReadyTimeout)
            {
                if (UpdaterGate.IsHelperRunning(installFolder))
                {
                    return new HelperLaunchResult(true, null);
                }
                // A zero timeout only tests whether the process has exited, without blocking.
                var wait = UpdateNativeMethods.WaitForSingleObject(process, 0);
                if (wait == UpdateNativeMethods.WaitObject0)
                {
                    return ExitedHelper(process, installFolder);
                }
                Thread.Sleep(PollMilliseconds);
            }

            // On timeout the handle is closed, but the process is not stopped.
            Log("helper not ready");
            return new HelperLaunchResult(false, null);
        }
        finally
        {
            UpdateNativeMethods.CloseHandle(process);
        }
    }

    private static HelperLaunchResult ExitedHelper(nint process, string installFolder)
    {
        if (!UpdateNativeMethods.GetExitCodeProcess(process, out var exitCode))
        {
            return new HelperLaunchResult(false, null);
        }

        // Exit code 0 counts as ready. ExitCodeAlreadyRunning counts only if the gate still shows
        // a helper for the install folder. Any other code, or an unreadable one, is not ready.
        var ready =
            exitCode == 0 ||
            (exitCode == ExitCodeAlreadyRunning && UpdaterGate.IsHelperRunning(installFolder));
        Log($"helper exited: code={exitCode}");
        return new HelperLaunchResult(ready, null);
    }

    private static nint CreateProcess(
        string applicationPath, string commandLine, string workingDirectory)
    {
        // CREATE_BREAKAWAY_FROM_JOB keeps the helper out of any job object the app runs in, so
        // ending that job does not end the helper.
        if (TryCreate(
                applicationPath, commandLine, workingDirectory,
                UpdateNativeMethods.CreateBreakawayFromJob,
                out var process, out var error))
        {
            return process;
        }

        // Only access denied leads to the retry; any other error fails at once.
        if (error != UpdateNativeMethods.ErrorAccessDenied)
        {
            throw new Win32Exception(error);
        }

        // Задание, запрещающее разрыв, отклоняет CREATE_BREAKAWAY_FROM_JOB.
        if (!TryCreate(applicationPath, commandLine, workingDirectory, 0, out process, out error))
        {
            throw new Win32Exception(error);
        }

        return process;
    }

    private static bool TryCreate(
        string applicationPath,
        string commandLine,
        string workingDirectory,
        uint creationFlags,
        out nint process,
        out int error)
    {
        var startupInfo = new UpdateNativeMethods.StartupInfo
        {
            Cb = Marshal.SizeOf<UpdateNativeMethods.StartupInfo>()
        };
        // CreateProcessW may write into its command-line buffer, so a mutable StringBuilder with
        // room for the 32767-character limit is passed.
        var commandBuffer = new StringBuilder(commandLine, Math.Max(commandLine.Length + 1, 32768));
        if (UpdateNativeMethods.CreateProcessW(
                applicationPath, commandBuffer, nint.Zero, nint.Zero, false, creationFlags,
                nint.Zero, workingDirectory, ref startupInfo, out var information))
        {
            // The thread handle is not needed and is closed here. The process handle belongs to
            // the caller, which closes it in StartAndWait.
            UpdateNativeMethods.CloseHandle(information.Thread);
            process = information.Process;
            error = 0;
            return true;
        }

        process = nint.Zero;
        error = Marshal.GetLastWin32Error();
        return false;
    }

    private static void Log(string message)
    {
        try
        {
            // Debug.WriteLine is conditional on DEBUG, so these messages appear only in debug
            // builds.
            Debug.WriteLine("[Update.Windows] " + message);
        }
        catch
        {
            // Диагностика; прерывание запуска исключением запрещено.
        }
    }
}
