/*
 * Decides at app exit whether a pending update should be handed to the updater helper, and starts
 * the helper if so. The decision runs on the thread pool. It reads the stored update document
 * together with session-end, shutdown, Windows Installer and helper-running state. Before
 * launching, the pending state is marked as launched and saved. If the launcher does not report
 * ready, the failure is written back into the document, and for a Close intent the hidden window
 * is shown again. Any exception other than OutOfMemoryException becomes NotLaunched, so the caller
 * can fall back to a normal exit.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

internal static class UpdateExitCoordinator
{
    public static async Task<ExitPreparation> PrepareExitAsync(ExitIntent intent)
    {
        try
        {
            return await PrepareAsync(intent);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return ExitPreparation.NotLaunched;
        }
    }

    private static async Task<ExitPreparation> PrepareAsync(ExitIntent intent)
    {
        var service = WindowsUpdateService.Instance;
        var env = service.Environment;

        // Decide loads the document from storage and probes system state, so it runs off the
        // calling thread.
        var (decision, pending) = await Task.Run(() => Decide(service, env, intent));
        UpdateExitLog.Write($"decision={decision} intent={intent}");

        if (decision is ExitDecision.None || pending is null)
        {
            return ExitPreparation.NotLaunched;
        }

        // The window is hidden before the launch so the helper can take over the screen; it is
        // shown again only on the Close failure path below.
        WindowStateService.CurrentAppWindow?.Hide();

        // Any decision other than None or LaunchHelperNow is labelled "close"; the same mode
        // string goes to both MarkLaunched and the launcher.
        var mode = decision is ExitDecision.LaunchHelperNow ? "now" : "close";
        var launched = UpdateStartupRules.MarkLaunched(pending, mode, DateTimeOffset.UtcNow);
        var result = await Task.Run(() =>
        {
            // The launched state is saved inside the same task, before Launch runs, so the
            // document already records the attempt when the helper starts.
            service.ModifyDocument(current => current with { Pending = launched });
            return UpdaterLauncher.Launch(env, launched, mode);
        });

        if (result.IsReady)
        {
            return ExitPreparation.Launched;
        }

        // On failure, ApplyLaunchFailure replaces both Pending and Notice in one document update.
        await Task.Run(() => RecordLaunchFailure(service, env, launched, result.Win32Error));
        // Only a Close intent shows the window again; for other intents it stays hidden.
        if (intent is ExitIntent.Close)
        {
            WindowStateService.CurrentAppWindow?.Show();
        }

        return ExitPreparation.LaunchFailed;
    }

    private static (ExitDecision Decision, UpdatePendingState? Pending) Decide(
        WindowsUpdateService service, UpdateEnvironment env, ExitIntent intent)
    {
        var document = service.LoadDocument();
        var pending = document.Pending;
        var decision = UpdateStartupRules.DecideAtExit(
            pending,
            env.InstallKind,
            intent,
            SessionEndMonitor.Cause,
            ShutdownState.IsShuttingDown,
            WindowsInstallerState.IsBusy,
            UpdaterGate.IsHelperRunning(UpdateInstallPlanFactory.InstallFolderOf(env)));

        return (decision, pending);
    }

    private static void RecordLaunchFailure(
        WindowsUpdateService service, UpdateEnvironment env,
        UpdatePendingState launched, int? win32Error)
    {
        var failure = UpdateStartupRules.ApplyLaunchFailure(launched, win32Error, env.CurrentVersion, DateTimeOffset.UtcNow);
        service.ModifyDocument(current => current with
        {
            Pending = failure.Pending,
            Notice = failure.Notice
        });
    }
}
