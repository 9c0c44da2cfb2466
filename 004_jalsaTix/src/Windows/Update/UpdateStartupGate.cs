/*
 * Runs the update steps that happen while the app starts on an MSI install. YieldsToRunningHelper
 * lets a newly started app hand over to an updater helper that is already running for its folder.
 * TryInstallAtStartup loads the update state, takes any result the helper left, picks an action,
 * saves the state, and may launch the helper for a pending update. Each step opens its own
 * UpdateStateStore on the same file, so changes pass between steps only through disk and the
 * returned records. Both public methods swallow every exception except OutOfMemoryException.
 */
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Updater.Contract;

namespace jalsaTix.Windows.Update;

public static class UpdateStartupGate
{
    /// <summary>
    /// Возвращает true, когда приложение следует закрыть, уступив работающему помощнику.
    /// </summary>
    public static bool YieldsToRunningHelper()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            var exeFolder = processPath is null ? null : Path.GetDirectoryName(processPath);
            if (exeFolder is null || !UpdaterGate.IsHelperRunning(exeFolder))
            {
                return false;
            }

            // Signals the running helper and then checks again: true is returned only if it is
            // still running afterwards, so a helper that exited in the meantime lets the app carry
            // on.
            UpdaterGate.SignalActivate(exeFolder);
            return UpdaterGate.IsHelperRunning(exeFolder);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    public static void TryInstallAtStartup()
    {
        try
        {
            var env = UpdateEnvironment.Create();
            if (env.InstallKind != InstallKind.Msi)
            {
                return;
            }

            // A corrupted state file ends start-up handling without saving or launching anything.
            if (!TakeAndProcess(env, out var document, out var processing))
            {
                return;
            }

            // Order matters: state is saved before any launch, and LaunchHelper reloads that saved
            // file, so the launch attempt is recorded on top of the processed result.
            var choice = Choose(env, processing);
            SaveState(env, document, processing, choice);

            if (choice.Action == StartupInstallAction.InstallAtStartup)
            {
                var launchable = choice.Pending;
                if (launchable is not null)
                {
                    LaunchHelper(env, launchable);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Забирает результат помощника и учитывает его в состоянии обновления.
    /// </summary>
    private static bool TakeAndProcess(
        UpdateEnvironment env,
        out UpdateStateDocument document,
        out StartupProcessing processing)
    {
        var store = new UpdateStateStore(env.UpdatesDirectory, env.Contour);
        document = store.Load(out var isCorrupted);
        // This default is used when no result is taken: the loaded pending state, no notice, and
        // the remaining fields false or null.
        processing = new StartupProcessing(document.Pending, Notice: null, false, false, null);
        // On a corrupted file Load has already renamed it aside, and returning here before the
        // result is read leaves install-result.json untouched.
        if (isCorrupted) return false;

        var resultPath = Path.Combine(env.UpdatesDirectory, "install-result.json");
        if (!InstallContractJson.TryTakeResult(resultPath, out var result))
        {
            return true;
        }

        processing = UpdateStartupRules.Process(
            document.Pending, result, env.CurrentVersion, DateTimeOffset.UtcNow);
        if (processing.DeleteInstallerFiles)
        {
            UpdateFiles.DeleteAll(env.UpdatesDirectory);
        }
        return true;
    }

    private static StartupChoice Choose(UpdateEnvironment env, StartupProcessing processing)
    {
        var skip = Environment.GetCommandLineArgs()
            .Contains("--jalsatix-skip-pending-update", StringComparer.OrdinalIgnoreCase);
        // The installer file is inspected only when a pending update exists and the rules say a
        // check is needed; otherwise Missing is passed on.
        var installer = processing.Pending is { } installerCandidate
            && UpdateStartupRules.RequiresInstallerCheck(
                installerCandidate, InstallKind.Msi, skip, processing.ProcessedResultMode)
                ? UpdateFiles.CheckInstaller(env.UpdatesDirectory, installerCandidate)
                : InstallerFileCheck.Missing;
        return UpdateStartupRules.ChooseAction(
            processing.Pending,
            InstallKind.Msi,
            isSimulation: false,
            skip,
            processing.ProcessedResultMode,
            installer);
    }

    private static void SaveState(
        UpdateEnvironment env,
        UpdateStateDocument document,
        StartupProcessing processing,
        StartupChoice choice)
    {
        // When verification failed, the pending state from result processing is kept instead of
        // the choice's. A null Notice from processing keeps the notice already in the document.
        var pending = choice.VerificationFailed ? processing.Pending : choice.Pending;
        var store = new UpdateStateStore(env.UpdatesDirectory, env.Contour);
        store.Save(document with { Pending = pending, Notice = processing.Notice ?? document.Notice });
    }

    /// <summary>
    /// Записывает попытку запуска до старта помощника; отказ запуска засчитывается к той же попытке.
    /// </summary>
    private static void LaunchHelper(
        UpdateEnvironment env, UpdatePendingState pending)
    {
        var store = new UpdateStateStore(env.UpdatesDirectory, env.Contour);
        // Reloads the state that SaveState just wrote; the corruption flag is ignored here.
        var document = store.Load(out _);
        var recorded = UpdateStartupRules.MarkLaunched(pending, "startup", DateTimeOffset.UtcNow);
        store.Save(document with { Pending = recorded });

        var launch = UpdaterLauncher.Launch(env, recorded, "startup");
        if (launch.IsReady)
        {
            // Once the helper reports ready, the current process is terminated at once, without a
            // normal shutdown.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return;
        }

        // A failed launch turns the recorded attempt into the next pending state and notice, using
        // the Win32 error when one was captured.
        var result = UpdateStartupRules.ApplyLaunchFailure(
            recorded, launch.Win32Error, env.CurrentVersion, DateTimeOffset.UtcNow);
        store.Save(document with { Pending = result.Pending, Notice = result.Notice });
    }
}
