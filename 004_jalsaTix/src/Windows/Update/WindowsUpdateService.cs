/*
 * Runs the Windows in-app update flow through one shared instance. After a short startup delay it
 * reconciles the stored update state with any install result the helper left behind. It then
 * checks a signed manifest, downloads the matching installer into a .partial file, verifies its
 * size, hash and package identity, and finally hands over to the app's close-for-update path.
 * Durable changes go through a state document that is read and rewritten under m_sync. UI state is
 * replaced only by Publish, under m_stateLock, which raises StateChanged on the main thread.
 * Checks and install cycles join a task that is already running, and a fresh download first
 * cancels and awaits the old pipeline.
 */
using jalsaTix.Services.Forms;
using jalsaTix.Services.Update;
using jalsaTix.Services.Vault;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Updater.Contract;
using System.Globalization;
using jalsaTix.Resources;
using System.Security.Cryptography;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using FileMode = System.IO.FileMode;
using FileStream = System.IO.FileStream;
using Path = System.IO.Path;

namespace jalsaTix.Windows.Update;

// Terminology:
//  manifest = signed release metadata, fetched over HTTPS
//  release  = verified manifest -> UpdateRelease record (version + installer entries)
//  installer= .msi package matching this machine's architecture
//  pending  = state of the in-flight update attempt, kept in the state document

/// <summary>
/// In-app updater for MSI deployments: fetches a signed release manifest over HTTPS, downloads and verifies
/// the matching .msi package and hands installation over when the app closes.
/// </summary>
public sealed class WindowsUpdateService : IUpdateController
{
    /// <summary>
    /// The single instance; the private constructor below means every caller shares the same locks,
    /// state document store and in-flight tasks.
    /// </summary>
    public static WindowsUpdateService Instance { get; } = new();

    private WindowsUpdateService()
    {
    }

    public event EventHandler? StateChanged;

    public AppVersion CurrentVersion
    {
        get
        {
            try
            {
                return Environment.CurrentVersion;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
            {
                Log("environment unreadable: " + ex.GetType().Name);
                return new AppVersion(0, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// Taken under m_stateLock, the same lock Publish holds while it replaces m_state, so readers
    /// never race a transition.
    /// </summary>
    public UpdateUiState State
    {
        get
        {
            lock (m_stateLock)
            {
                return m_state;
            }
        }
    }

    /// <summary>
    /// Set once by the first Start call and never cleared.
    /// </summary>
    internal Window? Window { get; private set; }

    /// <summary>
    /// Only feeds the event to the state machine; the stored pending state is left as it is.
    /// </summary>
    internal void PostponeOffer()
    {
        Publish(new UpdateEvent(UpdateEventKind.OfferPostponed));
    }

    /// <summary>
    /// Does nothing until Start has created the banner host, so a notice raised before Start is
    /// dropped.
    /// </summary>
    private void ShowNotice(UpdateNoticeKind kind, AppVersion version, int? code = null, AppVersion? runningVersion = null)
    {
        m_banner?.ShowNotice(kind, version, code, runningVersion);
    }

    public Task OpenDownloadPageAsync()
    {
        return WindowsDownloadPage.OpenAsync();
    }

    public void Start(Window window)
    {
        // Only the first call starts the service
        if (Interlocked.Exchange(ref m_started, 1) == 1)
        {
            return;
        }

        // The window and banner are assigned before the background startup is queued, so anything
        // StartupAsync shows can already reach the banner.
        Window = window;
        m_banner = new UpdateBannerHost(this, window);
        // Fire-and-forget: StartupAsync catches its own failures, so nothing observes this task.
        _ = Task.Run(StartupAsync);
    }

    /// <summary>
    /// Runs in order: delay, preference cleanup, restore of durable state, then the automatic
    /// check. m_reconciled is completed in finally even when restore throws, so a waiting
    /// CheckNowAsync is never left hanging.
    /// </summary>
    private async Task StartupAsync()
    {
        try
        {
            await DelayStartAsync();

            RemoveObsoletePreferences();
            RestoreStateAtStartup();
        }
        catch (Exception ex)
        {
            Log("startup failed: " + ex.GetType().Name);
        }
        finally
        {
            // ордер: сначала восстановление состояния, потом проверка
            m_reconciled.TrySetResult();
        }

        // The automatic check runs outside the try block because RunAutoCheckIfDueAsync logs its
        // own failures.
        await RunAutoCheckIfDueAsync();
    }

    /// <summary>
    /// Waits AutoCheckStartDelay (5 s) unless CheckNowAsync cancels m_startDelay first. The source
    /// is never reset, so once it is cancelled any later delay ends at once.
    /// </summary>
    private async Task DelayStartAsync()
    {
        try
        {
            await Task.Delay(AutoCheckStartDelay, m_startDelay.Token);
        }
        catch (OperationCanceledException)
        {
            // a manual check skipped the delay
        }
    }

    private async Task RunAutoCheckIfDueAsync()
    {
        try
        {
            // Returns before the state document is read at all.
            if (IsAutoCheckDisabled)
            {
                return;
            }

            var document = LoadDocument();
            // Due-ness is based on LastSuccessfulCheckUtc, which AcceptRelease sets only after a
            // manifest has verified, so failed checks do not push the next automatic check back.
            if (UpdateCheckSchedule.IsAutoCheckDue(document.LastSuccessfulCheckUtc, NowUtc))
            {
                await StartCheck(isManual: false);
            }
        }
        catch (Exception ex)
        {
            Log("auto check failed: " + ex.GetType().Name);
        }
    }

    // --- Wiring ---

    private readonly object m_sync = new();
    /// <summary>
    /// Separate from m_sync so that reading State never waits on document I/O. StartCheck publishes
    /// while holding m_sync, so there m_stateLock is taken inside m_sync.
    /// </summary>
    private readonly object m_stateLock = new();
    /// <summary>
    /// The only transport; TransportFor returns it for both manifest and package addresses.
    /// </summary>
    private readonly HttpsUpdateTransport m_httpsTransport = new();

    // --- Coordination ---

    private readonly TaskCompletionSource m_reconciled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled by CheckNowAsync to skip the startup delay; it is never replaced.
    /// </summary>
    private readonly CancellationTokenSource m_startDelay = new();

    /// <summary>
    /// Waits for reconciliation only when Start has run. m_reconciled is completed solely by
    /// StartupAsync, so without this check a manual check made before Start would wait forever.
    /// </summary>
    public async Task CheckNowAsync()
    {
        ReleaseStartDelay();
        if (Volatile.Read(ref m_started) == 1)
        {
            await m_reconciled.Task;
        }
        await StartCheck(isManual: true);
    }

    private void ReleaseStartDelay()
    {
        try
        {
            // Cancelling more than once is harmless; only a disposed source throws, and that case
            // is ignored.
            m_startDelay.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Under m_sync only one check task exists at a time. A manual request that arrives during an
    /// automatic check marks it manual and republishes CheckStarted, then returns the running task
    /// instead of starting another.
    /// </summary>
    private Task StartCheck(bool isManual)
    {
        Task task;
        CancellationToken token;
        lock (m_sync)
        {
            task = m_checkTask;
            if (task is { IsCompleted: false })
            {
                if (isManual)
                {
                    // The running check reads this flag through IsCheckManual when it builds its
                    // decision and whenever it reports a failure.
                    m_checkIsManual = true;
                    Publish(new UpdateEvent(UpdateEventKind.CheckStarted, IsManual: true));
                }
                return task;
            }

            m_checkIsManual = isManual;
            m_checkCts = new CancellationTokenSource();
            token = m_checkCts.Token;
            // CheckStarted is published inside the lock and before the task is queued, so it
            // always precedes any event the check itself raises.
            Publish(new UpdateEvent(UpdateEventKind.CheckStarted, IsManual: isManual));
            m_checkTask = Task.Run(() => RunCheckAsync(token));
            task = m_checkTask;
        }
        return task;
    }

    private bool IsCheckManual
    {
        get
        {
            lock (m_sync)
            {
                return m_checkIsManual;
            }
        }
    }

    /// <summary>
    /// Every outcome ends in CheckCompleted. I/O and access errors, which come from reading or
    /// writing the state document, are reported as Interrupted; any other exception, such as a
    /// transport error that is thrown rather than returned, becomes CheckUnreachable.
    /// </summary>
    private async Task RunCheckAsync(CancellationToken cancellationToken)
    {
        const string logcontext = "check failed: ";

        try
        {
            await CheckCoreAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // cancelled: silent, no UI event
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Log($"state write failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            PublishCheckFailed(UpdateFailureReason.Interrupted);
        }
        catch (Exception ex)
        {
            Log(logcontext + ex.GetType().Name);
            PublishCheckFailed(UpdateFailureReason.CheckUnreachable);
        }
        finally
        {
            // CheckCompleted is published on every path, including cancellation, so the state
            // machine never stays in a checking state.
            Publish(new UpdateEvent(UpdateEventKind.CheckCompleted));
        }
    }

    private void PublishCheckFailed(UpdateFailureReason reason)
    {
        // IsManual is read at the time of failure, so a check that was upgraded by a manual
        // request reports as manual.
        Publish(new UpdateEvent(UpdateEventKind.CheckFailed, IsManual: IsCheckManual, Reason: reason));
    }

    private async Task CheckCoreAsync(CancellationToken cancellationToken)
    {
        // The environment is read once so the architecture, manifest address and version stay
        // consistent for the whole check.
        UpdateEnvironment env = Environment;
        if (env.Architecture is not { } architecture)
        {
            PublishCheckFailed(UpdateFailureReason.UnsupportedArchitecture);
            return;
        }
        var manifestUri = env.ManifestUri;

        var transport = TransportFor(manifestUri);
        var manifestResponse = await transport.GetManifestAsync(manifestUri, UserAgent, cancellationToken);
        // A transport failure is returned in the response rather than thrown; the classifier turns
        // it into the failure reason shown to the user.
        if (manifestResponse.Failure is { } failure)
        {
            Log($"manifest request failed: {failure}");
            PublishCheckFailed(UpdateFailureClassifier.MapCheckFailure(failure));
            return;
        }

        var document = LoadDocument();
        // A missing body is passed as an empty array. Keys that the document has revoked are
        // removed from the build's trust set, and the latest accepted publish time is handed to
        // the verifier to compare against.
        var verified = UpdateReleaseVerifier.Verify(manifestResponse.Body ?? [], env.Contour, UpdateTrust.ForBuild().Without(document.RevokedKeyIds),
            document.LastAcceptedPublishedAt);
        var release = verified.Release;
        if (release is null)
        {
            Log($"release rejected: {verified.Failure}, {verified.Detail}");
            // Only NewerVersionRequired keeps its own reason; every other rejection is reported as
            // UnsupportedArchitecture.
            PublishCheckFailed(verified.Failure == ReleaseCheckFailure.NewerVersionRequired
                ? UpdateFailureReason.NewerVersionRequired
                : UpdateFailureReason.UnsupportedArchitecture);
            return;
        }

        // Captured once so the decision and the apply step see the same flag.
        var isManual = IsCheckManual;
        try
        {
            // The accepted release is stored before any decision is made. A failed write stops the
            // check here, and the release is neither applied nor downloaded.
            document = AcceptRelease(release!, verified, manifestUri);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            PublishStateWriteFailure(ex, release!, architecture);
            return;
        }
        // The decision also takes the stored pending attempt (version, hash, phase) and the
        // remembered rejected fingerprint, so it can continue, replace or refuse an attempt
        // already in progress.
        var decision = UpdateCheckDecision.Decide(new UpdateCheckInput(
            CurrentVersion: env.CurrentVersion,
            Architecture: architecture,
            InstallKind: env.InstallKind,
            IsSimulation: IsSimulationEnabled,
            IsManual: isManual,
            Release: release,
            Pending: document.Pending is { } dPending ? new PendingRelease(dPending.Version, dPending.Sha256, dPending.Phase) : null,
            RejectedFingerprint: document.RejectedFingerprint));

        Log($"check: outcome={decision.Outcome}, version={release.Version}, manual={isManual}");

        await ApplyDecisionAsync(decision, release, document, isManual);
    }

    /// <summary>
    /// Turns a failed state write into a user-facing event. Only a full disk yields NotEnoughSpace,
    /// and that needs the installer for this architecture to size the request; if the release has
    /// none, the check fails as UnsupportedArchitecture.
    /// </summary>
    private void PublishStateWriteFailure(Exception error, UpdateRelease release, PackageArchitecture architecture)
    {
        Log($"state write failed: {error.GetType().Name} 0x{error.HResult:X8}");
        var mapped = UpdateFailureClassifier.MapLocalFileFailure(error.HResult);
        // Only a full disk gets the NotEnoughSpace event with a size; other local file errors fail the
        // check with their mapped reason.
        if (mapped != UpdateFailureReason.NotEnoughSpace)
        {
            PublishCheckFailed(mapped);
            return;
        }

        var installer = release.FindInstaller(architecture);
        if (installer is not null)
        {
            Publish(new UpdateEvent(UpdateEventKind.NotEnoughSpace,
                RequiredBytes: UpdateDiskSpaceRule.RequiredFreeBytes(installer.Size)));
            return;
        }

        PublishCheckFailed(UpdateFailureReason.UnsupportedArchitecture);
    }

    /// <summary>
    /// LastAcceptedPublishedAt only moves forward. If the stored value is later than the release's,
    /// it is kept; otherwise the release's time replaces it. Newly revoked key ids are appended
    /// after the stored ones, and Except drops any already stored as well as duplicates within the
    /// new set.
    /// </summary>
    private UpdateStateDocument AcceptRelease(UpdateRelease release, VerifiedRelease verified, Uri manifestUri)
    {
        return ModifyDocument(document => document with
        {
            ManifestUri = manifestUri.AbsoluteUri,
            LastSuccessfulCheckUtc = NowUtc,
            LastAcceptedPublishedAt = document.LastAcceptedPublishedAt is { } accepted && accepted > release.PublishedAt
                ? accepted
                : release.PublishedAt,
            RevokedKeyIds = [.. document.RevokedKeyIds, .. verified.RevokedKeyIdsToStore.Except(document.RevokedKeyIds)],
        });
    }

    // --- Decision application ---

    private async Task ApplyDecisionAsync(UpdateCheckResult result, UpdateRelease release, UpdateStateDocument document, bool isManual)
    {
        // Outcomes not handled here leave the state untouched.
        switch (result.Outcome)
        {
            case UpdateCheckOutcome.UpToDate:
                // The pipeline is stopped and awaited before files are deleted, so a running
                // download cannot recreate a file after the delete.
                await CancelPipelineAsync();
                DeleteInstallerFiles();
                ResetPending();
                Publish(new UpdateEvent(UpdateEventKind.UpToDate));
                return;

            case UpdateCheckOutcome.DevBuildNotice:
                PublishVersioned(UpdateEventKind.DevBuildDetected, release.Version);
                // A manual check publishes the event but shows no banner notice; only automatic
                // checks show the dev-build notice.
                if (!isManual)
                {
                    ShowNotice(UpdateNoticeKind.DevBuild, release.Version);
                }
                return;

            case UpdateCheckOutcome.NotInstalledNotice:
                PublishVersioned(UpdateEventKind.NotInstalledDetected, release.Version);
                ShowNotice(UpdateNoticeKind.NotInstalled, release.Version);
                return;

            case UpdateCheckOutcome.StartDownload:
            case UpdateCheckOutcome.ReplaceCurrent:
                // Both outcomes start a clean download, but only when the decision supplied an
                // installer entry; otherwise nothing happens.
                if (result.Installer is { } entry)
                {
                    await StartFreshDownloadAsync(entry, release.Version, isManual);
                }
                return;

            case UpdateCheckOutcome.ContinueCurrent:
                ContinueCurrent(document, isManual);
                return;

            case UpdateCheckOutcome.InvalidRelease:
                PublishCheckFailed(UpdateFailureReason.UnsupportedArchitecture);
                return;
        }
    }

    /// <summary>
    /// Cancels and awaits the old pipeline, deletes its files, then stores a new pending attempt
    /// with zero counters and no ETag. The attempt is saved before the pipeline starts because the
    /// download reads its ETag back from the document.
    /// </summary>
    private async Task StartFreshDownloadAsync(UpdateInstallerEntry entry, AppVersion version, bool isManual)
    {
        await CancelPipelineAsync();
        DeleteInstallerFiles();

        var pending = new UpdatePendingState(
            Version: version,
            FileName: entry.FileName,
            Size: entry.Size,
            Sha256: entry.Sha256,
            ETag: null,
            Phase: PendingPhase.Downloading,
            FailedAttempts: 0, Interruptions: 0, LastFailure: null, InstallLaunch: null, RebootRequired: false);

        // A manual check lifts a remembered rejection: the user explicitly asked to take a fresh look
        ModifyDocument(document => document with
        {
            Pending = pending,
            RejectedFingerprint = isManual ? null : document.RejectedFingerprint
        });
        // Called only after ModifyDocument has saved the new pending state.
        StartPipeline(pending);
    }

    /// <summary>
    /// Only a manual check restarts a stalled download, and only when no pipeline is running. A
    /// failed install reports exhausted attempts and a ready file reports ready. Other phases,
    /// including Deferred and Downloading on an automatic check, publish nothing.
    /// </summary>
    private void ContinueCurrent(UpdateStateDocument document, bool isManual)
    {
        var pending = document.Pending;
        if (pending is null)
        {
            return;
        }

        if (isManual && pending.Phase == PendingPhase.Downloading && !IsPipelineActive)
        {
            StartPipeline(pending);
            return;
        }

        if (pending.Phase == PendingPhase.InstallFailed)
        {
            Publish(new UpdateEvent(UpdateEventKind.InstallAttemptsExhausted, Version: pending.Version,
                InstallFailure: FailureDetailOf(pending)));
            return;
        }

        if (pending.Phase == PendingPhase.Ready)
        {
            PublishVersioned(UpdateEventKind.ReadyForInstall, pending.Version);
        }
    }

    private static InstallFailureDetail? FailureDetailOf(UpdatePendingState pending)
    {
        // Maps the stored failure class and code for the UI; a pending attempt with no recorded
        // failure gives null.
        return pending.LastFailure is { } failure ? new InstallFailureDetail(failure.Class, failure.Code) : null;
    }

    // --- Banner presenter ---

    private volatile UpdateBannerHost? m_banner;

    // --- Startup restore of durable state ---

    internal static readonly TimeSpan AutoCheckStartDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Preference keys removed on every startup by RemoveObsoletePreferences.
    /// </summary>
    private static readonly string[] ObsoletePreferenceKeys =
    [
        "Windows.Update.State",
        "Windows.Update.LastCheckUtc",
        "Windows.Update.LastShownVersion",
        "Windows.Update.LastShownUtc"
    ];

    /// <summary>
    /// Deleted from the updates folder at startup, but only when the environment reports a packaged
    /// install.
    /// </summary>
    private static readonly string[] ObsoleteInstallerPatterns = ["*.msix", "*.msix.partial"];

    /// <summary>
    /// Restores durable state once at startup. It resets the state on a manifest source change,
    /// consumes the helper's install result, drops pending state for non-Msi installs, chooses the
    /// startup action and cleans strays. It then saves the document and finally shows notices and
    /// publishes the restored state.
    /// </summary>
    private void RestoreStateAtStartup()
    {
        UpdateEnvironment env = Environment;
        var document = ResetOnSourceChange(LoadDocument(), env);
        if (env.IsPackaged)
        {
            DeleteFiles(env.UpdatesDirectory, ObsoleteInstallerPatterns, []);
        }

        // Processing the result can remove the pending attempt, request that its files be deleted,
        // produce a notice or report a verification failure.
        var processed = ProcessInstallResult(document, env);
        if (processed.DeleteInstallerFiles)
        {
            DeleteInstallerFiles();
        }

        var pending = processed.Pending;
        // For any install kind other than Msi, outside simulation, pending state and update
        // files are dropped at startup; only the helper's result file is kept.
        if (pending is not null && env.InstallKind is not InstallKind.Msi && !IsSimulationEnabled)
        {
            DeleteFiles(env.UpdatesDirectory, UpdateFiles.UpdateFilePatterns, keepNames: ["install-result.json"]);
            pending = null;
        }

        // ChooseStartupAction always passes the Msi install kind and no installer present,
        // whatever the environment says.
        var choice = ChooseStartupAction(pending, processed.ProcessedResultMode, env);

        // Strays are removed before the state is saved
        RemoveStrayInstallerFiles(env, choice.Pending);
        // A notice produced by the install result wins over one left stored in the document.
        var notice = processed.Notice ?? document.Notice;
        lock (m_sync)
        {
            // Notice is cleared in the saved document, so each notice is shown at one startup
            // only; choice.Pending replaces whatever was pending before.
            Store.Save(document with { Pending = choice.Pending, Notice = null });
        }

        if (notice is not null)
        {
            // Shown after the document is saved, so the notice is not stored again even if showing
            // it fails.
            ShowPendingNotice(notice);
        }

        PublishRestoredState(choice, processed.VerificationFailed);
    }

    private StartupProcessing ProcessInstallResult(UpdateStateDocument document, UpdateEnvironment env)
    {
        // The helper's result file is read only for Msi installs or in simulation; otherwise
        // the pending state passes through untouched.
        if (env.InstallKind is not InstallKind.Msi && !IsSimulationEnabled)
        {
            // Passes the pending state through with no result mode, no file deletion, no
            // verification failure and no notice.
            return new StartupProcessing(document.Pending, null, false, false, null);
        }

        // Without a result file the pending state is likewise left untouched.
        if (!TakeInstallResult(env, out var result))
        {
            return new StartupProcessing(document.Pending, null, false, false, null);
        }

        return UpdateStartupRules.Process(document.Pending, result, env.CurrentVersion, NowUtc);
    }

    /// <summary>
    /// A stored manifest address that differs from the current one, compared ordinally so a
    /// difference in letter case alone counts, discards all state and installer files. A document
    /// with no stored address is kept as it is.
    /// </summary>
    private UpdateStateDocument ResetOnSourceChange(UpdateStateDocument document, UpdateEnvironment env)
    {
        var stored = document.ManifestUri;
        if (stored is null || string.Equals(stored, env.ManifestUri.AbsoluteUri, StringComparison.Ordinal))
        {
            return document;
        }

        Log("source changed: state reset");
        DeleteInstallerFiles();
        return UpdateStateDocument.Empty(env.Contour);
    }

    // Takes (not peeks) the helper's result file: a surviving result is processed exactly once
    private static bool TakeInstallResult(UpdateEnvironment env, out InstallResult? result)
    {
        // Uses the same file name that the startup cleanup keeps when it drops pending state.
        var path = Path.Combine(env.UpdatesDirectory, "install-result.json");
        var has = InstallContractJson.TryTakeResult(path, out var taken);
        result = taken;
        if (!has)
        {
            Log("result unreadable");
        }
        return has;
    }

    private StartupChoice ChooseStartupAction(UpdatePendingState? pending, string? processedResultMode, UpdateEnvironment env)
    {
        // The installer file on disk is checked only when RequiresInstallerCheck says the pending
        // phase needs it; otherwise Ok is passed so the rules decide without a file check.
        var installerCheck = pending is not null && UpdateStartupRules.RequiresInstallerCheck(pending, InstallKind.Msi, false, processedResultMode)
            ? CheckInstallerFile(pending, env)
            : InstallerFileCheck.Ok;   // not needed for this phase
        return UpdateStartupRules.ChooseAction(
            pending: pending,
            kind: InstallKind.Msi,
            isSimulation: IsSimulationEnabled,
            skipRequested: false,
            processedResultMode: processedResultMode,
            fileCheck: installerCheck);
    }

    private static InstallerFileCheck CheckInstallerFile(UpdatePendingState pending, UpdateEnvironment env)
    {
        return UpdateFiles.CheckInstaller(env.UpdatesDirectory, pending);
    }

    // The Updates folder holds only .msi package files, so any other .msi (or a .partial) is a stray and is removed
    private static void RemoveStrayInstallerFiles(UpdateEnvironment env, UpdatePendingState? pending)
    {
        // With pending FileName x.msi, only x.msi and x.msi.partial survive; with no pending
        // attempt every .msi and .partial file in the folder is deleted.
        var keep = pending is null ? Array.Empty<string>() : new[] { pending.FileName, pending.FileName + ".partial" };
        DeleteFiles(env.UpdatesDirectory, ["*.msi", "*.partial"], keep);
    }

    private void ShowPendingNotice(PendingNotice notice)
    {
        // Notice kinds other than these two show nothing.
        switch (notice.Kind)
        {
            case PendingNoticeKind.InstallFailed:
                ShowNotice(UpdateNoticeKind.InstallFailed, notice.Version, code: notice.Code,
                    runningVersion: notice.RunningVersion);
                break;
            case PendingNoticeKind.Updated:
                ShowNotice(UpdateNoticeKind.Updated, notice.Version);
                break;
        }
    }

    private void PublishRestoredState(StartupChoice choice, bool resultVerificationFailed)
    {
        // Files are deleted only when the startup check failed verification; a failure in the
        // result alone publishes VerificationFailed without deleting.
        if (choice.VerificationFailed)
        {
            DeleteInstallerFiles();
        }

        if (choice.VerificationFailed || resultVerificationFailed)
        {
            Publish(new UpdateEvent(UpdateEventKind.VerificationFailed));
            return;
        }

        var pending = choice.Pending;
        if (pending is null)
        {
            return;
        }

        // A Downloading attempt resumes only when the startup rules chose ResumeDownload;
        // otherwise it stays stored until a manual check restarts it through ContinueCurrent.
        switch (pending.Phase)
        {
            case PendingPhase.Downloading:
                if (choice.Action == StartupInstallAction.ResumeDownload)
                {
                    ResumePipeline(pending);
                }
                break;
            case PendingPhase.Ready:
                PublishVersioned(UpdateEventKind.ReadyForInstall, pending.Version);
                break;
            case PendingPhase.Deferred:
                // The banner is told the offer was already shown at startup before DeferredRestored
                // is published.
                m_banner?.MarkOfferShownAtStart(pending.Version);
                PublishVersioned(UpdateEventKind.DeferredRestored, pending.Version);
                break;
            case PendingPhase.InstallFailed:
                Publish(new UpdateEvent(UpdateEventKind.InstallAttemptsExhausted, Version: pending.Version,
                    InstallFailure: FailureDetailOf(pending)));
                break;
        }
    }

    private void ResumePipeline(UpdatePendingState pending)
    {
        // Guards against a second pipeline for the same attempt, since StartPipeline itself does
        // not check.
        if (!IsPipelineActive)
        {
            StartPipeline(pending);
        }
    }

    // Every successful phase transition is first stored in the state document and only then published
    private async Task VerifyDownloadedAsync(UpdatePendingState pending, string partialPath, CancellationToken cancellationToken)
    {
        // The .partial file is verified before it is renamed, so the final installer name only
        // ever holds a file that passed verification.
        var verdict = await VerifyFileAsync(partialPath, pending, cancellationToken);
        if (verdict != InstallerVerdict.Ok)
        {
            FailVerification(pending, verdict);
            return;
        }

        // overwrite: true replaces any file already using the installer name.
        File.Move(partialPath, InstallerPath(pending), overwrite: true);
        // The Ready phase is stored before ReadyForInstall is published, following the rule
        // above.
        SetPhase(PendingPhase.Ready);
        // 100 is published explicitly because the copy loop throttles progress and may never
        // report the final percent.
        Publish(new UpdateEvent(UpdateEventKind.DownloadProgress, ProgressPercent: 100));
        PublishVersioned(UpdateEventKind.ReadyForInstall, pending.Version);
    }

    /// <summary>
    /// Size and SHA-256 are checked first. Only if they match is the MSI database read for an
    /// identity check; a database that cannot be read passes null info to that check.
    /// </summary>
    private async Task<InstallerVerdict> VerifyFileAsync(string path, UpdatePendingState pending, CancellationToken cancellationToken)
    {
        var expected = ExpectedFor(pending);
        try
        {
            long size;
            string hash;
            await using (var stream = OpenForVerification(path))
            {
                size = stream.Length;
                // The stream is disposed before the MSI database is opened. Convert.ToHexString
                // gives uppercase hex, and that string is what the verifier compares against the
                // expected hash.
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            }
            var integrity = UpdateInstallerVerifier.VerifyIntegrity(size, hash, expected);
            if (integrity != InstallerVerdict.Ok)
            {
                return integrity;
            }
            return UpdateInstallerVerifier.VerifyIdentity(MsiDatabaseReader.TryRead(path, out var info) ? info : null, expected);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Log("verify io failed: " + ex.GetType().Name);
            // An I/O failure while reading counts as a SizeMismatch verdict, which is not an
            // authenticity failure, so the same version is downloaded again on the next check.
            return InstallerVerdict.SizeMismatch;
        }
    }

    private ExpectedInstaller ExpectedFor(UpdatePendingState pending)
    {
        // A missing architecture becomes the enum's default value here; CheckCoreAsync stops
        // before downloading in that case.
        UpdateEnvironment env = Environment;
        return new ExpectedInstaller(
            UpdateContours.Get(env.Contour).UpgradeCode,
            pending.Version,
            env.CurrentVersion,
            env.Architecture.GetValueOrDefault(),
            env.IsTestMode,
            pending.Size,
            pending.Sha256);
    }

    // FileShare.Read keeps writers out while the file is hashed
    private static FileStream OpenForVerification(string path)
    {
        // A 4096-byte buffer with SequentialScan suits the single forward pass of hashing.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
    }

    private void FailVerification(UpdatePendingState pending, InstallerVerdict verdict)
    {
        // Files go first, so a rejected installer cannot remain on disk even if the state write
        // below fails.
        DeleteInstallerFiles();
        // Only an authenticity failure remembers the fingerprint; otherwise a fresh check for the SAME version
        // downloads and verifies it again
        var fingerprint = UpdateInstallerVerifier.IsAuthenticityFailure(verdict)
            ? UpdateCheckDecision.Fingerprint(pending.Version, pending.Sha256)
            : null;
        // Passing null keeps any fingerprint that was already remembered rather than clearing it.
        ResetPending(rememberFingerprint: fingerprint);
        Log($"verification failed: {verdict}");
        Publish(new UpdateEvent(UpdateEventKind.VerificationFailed));
    }

    // --- Cooperative pipeline cancellation ---

    // Replacement proceeds only after the old pipeline task has settled

    private bool IsPipelineActive
    {
        // Read under m_sync because StartPipeline replaces m_pipelineTask under the same lock.
        get
        {
            lock (m_sync)
            {
                return m_pipelineTask is { IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// Does not stop an existing pipeline; callers either cancel it first or check
    /// IsPipelineActive. The token source is held in a local, so each task keeps its own token even
    /// after the field is replaced.
    /// </summary>
    private void StartPipeline(UpdatePendingState pending)
    {
        lock (m_sync)
        {
            var cts = new CancellationTokenSource();
            m_pipelineCts = cts;
            m_pipelineTask = Task.Run(() => RunPipelineAsync(pending, cts.Token));
        }
    }

    /// <summary>
    /// The task and its source are read under the lock but cancelled and awaited outside it,
    /// because the pipeline takes m_sync whenever it writes the document. Any exception from the
    /// old task is logged and swallowed, so the replacement can proceed.
    /// </summary>
    private async Task CancelPipelineAsync()
    {
        Task? task;
        CancellationTokenSource? cts;
        lock (m_sync)
        {
            task = m_pipelineTask;
            cts = m_pipelineCts;
        }
        if (task is null || task.IsCompleted)
        {
            return;
        }
        cts?.Cancel();
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Log("pipeline stop: " + ex.GetType().Name);
        }
    }

    // A cancelled pipeline task is not an error
    private async Task RunPipelineAsync(UpdatePendingState pending, CancellationToken cancellationToken)
    {
        try
        {
            await DownloadThenVerifyAsync(pending, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation publishes nothing; the code that cancelled decides what the user sees
            // next.
            Log("pipeline cancelled");
        }
        catch (Exception ex)
        {
            Log("pipeline failed: " + ex.GetType().Name);
            // The pending attempt stays in Downloading, so the .partial file can be resumed later.
            Publish(new UpdateEvent(UpdateEventKind.DownloadFailed));
        }
    }

    private void PublishDownloadStart(AppVersion version, int percent)
    {
        PublishVersioned(UpdateEventKind.DownloadStarted, version);
        // Resets the UI to zero before the real starting percent, taken from the partial file's
        // size, is published.
        Publish(new UpdateEvent(UpdateEventKind.DownloadProgress, ProgressPercent: percent));
    }

    private string InstallerPath(UpdatePendingState pending)
    {
        // The installer name comes from the pending attempt, and the .partial name adds a suffix
        // to it.
        return Path.Combine(Environment.UpdatesDirectory, pending.FileName);
    }

    private async Task DownloadThenVerifyAsync(UpdatePendingState pending, CancellationToken cancellationToken)
    {
        var env = Environment;
        PublishDownloadStart(pending.Version, 0);

        // Space is checked before contacting the server. When short, the attempt is dropped
        // entirely rather than kept for retry.
        if (!HasEnoughSpace(env.UpdatesDirectory, pending.Size))
        {
            DeleteInstallerFiles();
            ResetPending();
            Publish(new UpdateEvent(UpdateEventKind.NotEnoughSpace,
                RequiredBytes: UpdateDiskSpaceRule.RequiredFreeBytes(pending.Size)));
            return;
        }

        // The package address is resolved next to the manifest under its file name; a rejected address stops the download
        if (!UpdatePackageLocator.TryResolve(env.ManifestUri, pending.FileName, out var packageUri) || packageUri is null)
        {
            Log("installer address rejected");
            // A package address that cannot be resolved is treated as an Unreadable verdict, so
            // the fingerprint is remembered if the verifier counts that as an authenticity
            // failure.
            FailVerification(pending, InstallerVerdict.Unreadable);
            return;
        }

        // Created before the partial file is opened for writing, because the folder may not exist
        // on a first download.
        Directory.CreateDirectory(env.UpdatesDirectory);
        var partialPath = InstallerPath(pending) + ".partial";

        // A partial file left from earlier sets the starting percent: 30 MB of a 120 MB package
        // shows 25.
        var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        Publish(new UpdateEvent(UpdateEventKind.DownloadProgress, ProgressPercent: PercentOf(existing, pending.Size)));

        var outcome = await DownloadFileAsync(pending, packageUri, partialPath, cancellationToken);
        switch (outcome)
        {
            case DownloadOutcome.Completed:
                await VerifyDownloadedAsync(pending, partialPath, cancellationToken);
                break;
            case DownloadOutcome.NoSpace:
                DeleteInstallerFiles();
                ResetPending();
                Publish(new UpdateEvent(UpdateEventKind.NotEnoughSpace,
                    RequiredBytes: UpdateDiskSpaceRule.RequiredFreeBytes(pending.Size)));
                break;
            case DownloadOutcome.Verification:
                // A response whose size or range does not match is treated as a SizeMismatch
                // verdict, not as a download interruption.
                FailVerification(pending, InstallerVerdict.SizeMismatch);
                break;
            default:
                // Interrupted keeps both the pending attempt and the partial file for a later
                // resume.
                Publish(new UpdateEvent(UpdateEventKind.DownloadFailed));
                break;
        }
    }

    /// <summary>
    /// Interrupted keeps the attempt, NoSpace drops it, and Verification means a response whose
    /// size or range does not fit the expected package.
    /// </summary>
    private enum DownloadOutcome { Completed, Interrupted, NoSpace, Verification }   // verification = bad response (size/range mismatch)

    // 80 KB copy buffer
    private const int CopyBufferSize = 81920;

    /// <summary>
    /// Re-armed before every read, so it limits how long one read may stall, not the whole
    /// download.
    /// </summary>
    private static readonly TimeSpan DownloadIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Minimum time between two published progress percentages.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Integer percent, clamped to 0..100; a total of zero reports 0. Example: 30 of 120 bytes
    /// gives 3000 / 120 = 25.
    /// </summary>
    private static int PercentOf(long done, long total) =>
        total > 0 ? (int)Math.Clamp(done * 100 / total, 0L, 100L) : 0;

    // An unreadable drive root is not treated as "no space"
    private static bool HasEnoughSpace(string directory, long size)
    {
        try
        {
            // When GetPathRoot returns null, the directory itself is given to DriveInfo.
            var root = new System.IO.DriveInfo(Path.GetPathRoot(directory) ?? directory);
            return UpdateDiskSpaceRule.HasEnoughSpace(root.AvailableFreeSpace, size);
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or UnauthorizedAccessException)
        {
            Log("free space unknown: " + ex.GetType().Name);
            // Returning true lets the download go ahead; a real shortage then shows up as a write
            // failure that maps to NoSpace.
            return true;
        }
    }

    // One request plus one restart when the server rejects the saved ETag: the partial file is discarded and the
    // body streamed the usual way.
    private async Task<DownloadOutcome> DownloadFileAsync(UpdatePendingState pending, Uri packageUri, string partialPath, CancellationToken cancellationToken)
    {
        // At most two passes: the second happens only after a RetryFresh response, and if that
        // also asks for a retry the download counts as interrupted.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The ETag is reread from the document on each pass because SaveETag may have stored a
            // new one.
            var eTag = LoadDocument().Pending?.ETag;
            var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;

            var request = DownloadResumePlanner.PlanRequest(existing, pending.Size, eTag);

            // The partial file already holds the full size, so no request is made.
            if (request == ResumePlan.AlreadyComplete)
            {
                return DownloadOutcome.Completed;  // killed after the last write: move to verify
            }

            if (request == ResumePlan.DiscardPartial)
            {
                File.Delete(partialPath);
                existing = 0;
            }

            // A range offset is sent only when the planner chose RequestRange; otherwise the whole
            // body is requested from byte zero.
            var offset = request == ResumePlan.RequestRange ? existing : 0L;
            // The using declaration keeps the response open until the body has been copied.
            using var response = await TransportFor(packageUri).OpenPackageAsync(packageUri, offset, eTag, UserAgent, cancellationToken);
            if (response.Failure is { } failure)
            {
                Log($"package request failed: {failure}");
                return DownloadOutcome.Interrupted;
            }

            // Checks the status, content range and length against the requested offset and the
            // expected package size.
            var responsePlan = DownloadResumePlanner.InterpretResponse(response.StatusCode, offset, response.ContentRangeStart,
                response.ContentRangeTotal, response.ContentLength, pending.Size);

            if (responsePlan == ResponsePlan.RetryFresh)
            {
                File.Delete(partialPath);
                continue;  // the server no longer accepts the ETag: one clean retry
            }

            if (responsePlan == ResponsePlan.SizeMismatch)
            {
                return DownloadOutcome.Verification;
            }

            if (responsePlan == ResponsePlan.Fail)
            {
                Log($"package response rejected: status={response.StatusCode}");
                return DownloadOutcome.Interrupted;
            }

            // The ETag is stored before the body is copied, so an interrupted copy can resume
            // against the same server version.
            SaveETag(pending, response.ETag);

            var append = responsePlan == ResponsePlan.AppendFromOffset;
            // Tells the copy loop how many bytes the file already holds, for percent and size
            // checks.
            var startOffset = append ? offset : 0L;
            return await CopyBodyAsync(response, partialPath, append, startOffset, pending, cancellationToken);
        }

        return DownloadOutcome.Interrupted;
    }

    /// <summary>
    /// Writes the ETag only when the stored pending attempt still has the same SHA-256; if a newer
    /// attempt has replaced it meanwhile, that attempt is left unchanged.
    /// </summary>
    private void SaveETag(UpdatePendingState pending, string? eTag)
    {
        if (eTag is null)
        {
            return;
        }

        ModifyDocument(document => document with
        {
            Pending = (document.Pending is { } current && current.Sha256 == pending.Sha256)
                ? current with { ETag = eTag }
                : document.Pending
        });
    }

    private async Task<DownloadOutcome> CopyBodyAsync(PackageResponse response, string partialPath, bool append, long startOffset,
        UpdatePendingState pending, CancellationToken cancellationToken)
    {
        // A missing body throws, and RunPipelineAsync reports that as DownloadFailed.
        var body = response.Body ?? throw new InvalidOperationException("Нет тела ответа.");
        FileStream file;
        try
        {
            // Append keeps the resumed bytes, while Create truncates any existing partial file
            // when the server sent the whole body.
            file = new FileStream(partialPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write,
                FileShare.Read, CopyBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is FileNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        {
            // Opening the file can fail the same way a write can, so it uses the same mapping to
            // NoSpace or Interrupted.
            return OutcomeOfWriteError(ex);
        }

        // The pool may hand back a larger array; only the first CopyBufferSize bytes are ever
        // used.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(CopyBufferSize);
        await using var ownedFile = file;
        try
        {
            var failure = await CopyLoopAsync(body, file, buffer, startOffset, pending, cancellationToken);
            if (failure.HasValue)
            {
                return failure.Value;
            }

            await file.FlushAsync(cancellationToken);
            // A clean end of stream that still leaves the file short counts as Interrupted, so the
            // partial file is kept and resumed next time.
            return file.Length == pending.Size ? DownloadOutcome.Completed : DownloadOutcome.Interrupted;
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns null when the body ended cleanly, and an outcome to stop with otherwise.
    /// Cancellation by the caller propagates as an exception.
    /// </summary>
    private async Task<DownloadOutcome?> CopyLoopAsync(Stream body, FileStream file, byte[] buffer, long startOffset, UpdatePendingState pending, CancellationToken cancellationToken)
    {
        long total = startOffset;
        var lastPercent = PercentOf(total, pending.Size);
        var progressClock = System.Diagnostics.Stopwatch.StartNew();
        // Linked so one token fires on either the caller's cancellation or the idle timeout.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        while (true)
        {
            int read;
            try
            {
                idle.CancelAfter(DownloadIdleTimeout);
                read = await body.ReadAsync(buffer.AsMemory(0, CopyBufferSize), idle.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                Log("download idle timeout");
                return DownloadOutcome.Interrupted;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log("download read failed: " + ex.GetType().Name);
                return DownloadOutcome.Interrupted;
            }

            if (read == 0)
            {
                return null;
            }

            total += read;
            // Checked before writing, so the file never grows past the expected size: with Size
            // 100 and 90 bytes held, a read of 20 gives 110 and stops without writing.
            if (total > pending.Size)
            {
                return DownloadOutcome.Verification;
            }

            try
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                return OutcomeOfWriteError(ex);
            }

            var percent = PercentOf(total, pending.Size);
            // One progress update at most per 500 ms
            if (percent != lastPercent && progressClock.Elapsed >= ProgressInterval)
            {
                lastPercent = percent;
                progressClock.Restart();
                Publish(new UpdateEvent(UpdateEventKind.DownloadProgress, ProgressPercent: percent));
            }
        }
    }

    /// <summary>
    /// Shared by file open and write failures in CopyBodyAsync and CopyLoopAsync.
    /// </summary>
    private static DownloadOutcome OutcomeOfWriteError(Exception exception)
    {
        Log("download write failed: " + exception.GetType().Name);
        // Only a disk full error maps to NotEnoughSpace, which drops the pending attempt; any other write
        // error keeps it for a retry.
        return UpdateFailureClassifier.MapLocalFileFailure(exception.HResult) == UpdateFailureReason.NotEnoughSpace
            ? DownloadOutcome.NoSpace
            : DownloadOutcome.Interrupted;
    }

    // --- Install: close app, spawn detached updater, exit with the helper's code ---

    private static readonly TimeSpan InstallPollInterval = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan InstallLockTimeout = TimeSpan.FromSeconds(5);

    public Task InstallNowAsync()
    {
        return StartInstallCycle();
    }

    // Same code path as first install
    public Task RetryInstallAsync()
    {
        return StartInstallCycle();
    }

    /// <summary>
    /// Under m_sync only one install cycle runs; a second call returns the running cycle's task.
    /// The stored task belongs to a TaskCompletionSource that RunInstallCycleAsync always
    /// completes, so callers never see it fault.
    /// </summary>
    private Task StartInstallCycle()
    {
        TaskCompletionSource completion;
        CancellationToken token;
        lock (m_sync)
        {
            if (m_installTask is { IsCompleted: false } active)
            {
                return active;
            }

            m_installCts = new CancellationTokenSource();
            token = m_installCts.Token;
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            m_installTask = completion.Task;
        }
        // Started after the lock is released; the cycle reports its own failures.
        _ = RunInstallCycleAsync(completion, token);
        return completion.Task;
    }

    private async Task RunInstallCycleAsync(TaskCompletionSource completion, CancellationToken token)
    {
        try
        {
            // Cancellation is only logged; other failures are shown as a declined install.
            await InstallCycleAsync(token);
        }
        catch (OperationCanceledException)
        {
            Log("install cycle cancelled");
        }
        catch (Exception ex)
        {
            Log("install cycle failed: " + ex.GetType().Name);
            Publish(new UpdateEvent(UpdateEventKind.InstallDeclined));
        }
        finally
        {
            completion.TrySetResult();
        }
    }

    private async Task InstallCycleAsync(CancellationToken token)
    {
        // The document is read on a pool thread because loading takes m_sync and touches disk.
        var pending = (await Task.Run(() => LoadDocument().Pending))!;
        if (pending is null)
        {
            return;
        }

        if (!await PassInstallGateAsync(pending, token))
        {
            return;
        }

        // Only presence and size are checked before closing the app; the hash was checked when the
        // download finished.
        if (!await Task.Run(() => IsInstallerFilePresent(pending)))
        {
            await Task.Run(FailMissingInstaller);
            return;
        }
        token.ThrowIfCancellationRequested();

        // The app's close path decides the result: Launched means the handover started and nothing
        // more is done here, LaunchFailed reports the stored outcome, and any other result counts
        // as declined.
        var preparation = await App.CloseForUpdateAsync();
        if (preparation == ExitPreparation.Launched)
        {
            return;
        }

        if (preparation == ExitPreparation.LaunchFailed)
        {
            await Task.Run(ReportLaunchFailure);
        }
        else
        {
            Publish(new UpdateEvent(UpdateEventKind.InstallDeclined));
        }
    }

    // Waits while the vault is busy and asks for confirmation where needed. Returns false when the user declines
    private async Task<bool> PassInstallGateAsync(UpdatePendingState pending, CancellationToken token)
    {
        // Once confirmed, the gate is asked again with isConfirmed set, so a single confirmation
        // covers later passes of the loop.
        var isConfirmed = false;
        var isWaitingShown = false;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Evaluated on the main thread, where the probes read app state.
            var decision = await MainThread.InvokeOnMainThreadAsync(() => DecideInstallNow(isConfirmed));

            if (decision is InstallNowDecision.AskConfirmationPayment or InstallNowDecision.AskConfirmationUnsaved)
            {
                // true asks the payment variant of the confirmation; a refusal or a missing host
                // page ends the cycle as declined.
                if (!await ConfirmInstallAsync(pending.Version, decision == InstallNowDecision.AskConfirmationPayment))
                {
                    Publish(new UpdateEvent(UpdateEventKind.InstallDeclined));
                    return false;
                }
                isConfirmed = true;
                continue;
            }

            if (decision != InstallNowDecision.WaitForOperation)
            {
                return true;
            }

            // InstallWaiting is published once per cycle, not on every poll.
            if (!isWaitingShown)
            {
                isWaitingShown = true;
                Publish(new UpdateEvent(UpdateEventKind.InstallWaiting));
            }
            // Polls once a second until the busy operation ends; the token ends the wait with an
            // exception.
            await Task.Delay(InstallPollInterval, token);
        }
    }

    private static InstallNowDecision DecideInstallNow(bool isConfirmed)
    {
        // While the vault is locked the probes are skipped and the gate decides as if nothing were
        // busy or unsaved.
        if (VaultLockService.IsLocked)
        {
            return InstallNowGate.Decide(false, false, false, isConfirmed);
        }

        return InstallNowGate.Decide(UpdateInstallProbe.IsWriteOperationInProgress(), UpdateInstallProbe.HasUnsavedInput(),
            UpdateInstallProbe.IsPaymentActive(), isConfirmed);
    }

    private static Task<bool> ConfirmInstallAsync(AppVersion version, bool isPayment)
    {
        // The whole dialog runs on the main thread; a missing host page counts as a refusal.
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = UpdateInstallProbe.HostPage();
            if (page is null)
            {
                return false;
            }

            return await FormDialogService.ConfirmAsync(page,
                Text("WindowsUpdateStatusReady", version.ToString()),
                Text(isPayment ? "WindowsUpdateInstallConfirmPayment" : "WindowsUpdateInstallConfirmUnsaved"),
                Text("WindowsUpdateInstallConfirmAccept"), Text("Cancel"));
        });
    }

    private static string Text(string key, params object[] arguments)
    {
        // A key missing from the resources is used as its own format string, so the dialog still
        // shows text.
        var format = AppResource.ResourceManager.GetString(key, AppResource.Culture) ?? key;
        return string.Format(CultureInfo.CurrentCulture, format, arguments);
    }

    private bool IsInstallerFilePresent(UpdatePendingState pending)
    {
        try
        {
            var info = new FileInfo(InstallerPath(pending));
            // Present means the file exists at the installer path with exactly the expected size.
            return info.Exists && info.Length == pending.Size;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Log("installer check io failed: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Drops the attempt and its files and shows VerificationFailed, so the next check downloads
    /// the installer again.
    /// </summary>
    private void FailMissingInstaller()
    {
        DeleteInstallerFiles();
        ResetPending();
        Log("installer missing at install");
        Publish(new UpdateEvent(UpdateEventKind.VerificationFailed));
    }

    private void ReportLaunchFailure()
    {
        // The stored outcome is read here because, after a failed launch, the document may already
        // hold the attempt's updated phase and notice.
        var document = LoadDocument();
        PublishInstallOutcome(document.Pending, document.Notice);
        if (document.Notice is not null)
        {
            // Clears the notice after showing it, so the next startup does not show it again.
            ModifyDocument(current => current with { Notice = null });
        }
    }

    /// <summary>
    /// Shows any notice first. Then an InstallFailed attempt reports exhausted attempts, a notice
    /// alone reports a failed attempt, and with neither the install counts as declined.
    /// </summary>
    private void PublishInstallOutcome(UpdatePendingState? pending, PendingNotice? notice)
    {
        if (notice is not null)
        {
            ShowPendingNotice(notice);
        }

        if (pending is null)
        {
            return;
        }

        if (pending.Phase == PendingPhase.InstallFailed)
        {
            Publish(new UpdateEvent(UpdateEventKind.InstallAttemptsExhausted, Version: pending.Version,
                InstallFailure: FailureDetailOf(pending)));
            return;
        }

        if (notice is not null)
        {
            PublishVersioned(UpdateEventKind.InstallAttemptFailed, pending.Version);
            return;
        }

        Publish(new UpdateEvent(UpdateEventKind.InstallDeclined));
    }

    // --- State document ---

    private UpdateStateStore Store
    {
        // Created lazily under m_sync; Monitor locks are re-entrant, so this is safe from
        // LoadDocument, which already holds the lock.
        get
        {
            lock (m_sync)
            {
                var store = m_store;
                return store ??= m_store = new UpdateStateStore(Environment.UpdatesDirectory, Environment.Contour);
            }
        }
    }

    internal UpdateEnvironment Environment
    {
        get
        {
            // The unlocked read is only a fast path; creation itself happens under the lock, once.
            if (m_environment is not null)
            {
                return m_environment;
            }

            lock (m_sync)
            {
                // Built once from the app's version string and reused for the life of the process.
                return m_environment ??= UpdateEnvironment.Create(AppInfo.Current.VersionString);
            }
        }
    }

    // A corrupted state document is reset together with any installer files
    internal UpdateStateDocument LoadDocument()
    {
        // Loading under m_sync keeps reads from interleaving with ModifyDocument's
        // read-modify-write. A corrupted document comes back already reset, and installer files
        // are deleted so they never outlive their state.
        lock (m_sync)
        {
            var document = Store.Load(out var wasCorrupted);
            if (wasCorrupted)
            {
                Log("state corrupted: reset");
                DeleteInstallerFiles();
            }
            return document;
        }
    }

    // Read-modify-write under m_sync
    internal UpdateStateDocument ModifyDocument(Func<UpdateStateDocument, UpdateStateDocument> change)
    {
        // The delegate runs while m_sync is held and must not block. The nested LoadDocument takes
        // the same lock again, which works because the lock is re-entrant.
        lock (m_sync)
        {
            var document = change(LoadDocument());
            Store.Save(document);
            return document;
        }
    }

    private void ResetPending(string? rememberFingerprint = null)
    {
        // Without a fingerprint argument, the remembered one is kept as it is.
        ModifyDocument(document => document with
        {
            Pending = null,
            RejectedFingerprint = rememberFingerprint ?? document.RejectedFingerprint
        });
    }

    private void SetPhase(PendingPhase phase)
    {
        // Does nothing when the attempt has been reset meanwhile, so a late phase change cannot
        // recreate a dropped attempt.
        ModifyDocument(document => document.Pending is null
            ? document
            : document with { Pending = document.Pending with { Phase = phase } });
    }

    // --- Misc ---

    private bool m_checkIsManual;
    private CancellationTokenSource? m_checkCts;
    private Task? m_checkTask;
    private UpdateEnvironment? m_environment;
    private UpdateStateStore? m_store;

    /// <summary>
    /// 0 until the first Start, then 1 for good; switched with Interlocked and read with Volatile.
    /// </summary>
    private int m_started;
    /// <summary>
    /// Replaced only by Publish, under m_stateLock.
    /// </summary>
    private UpdateUiState m_state = UpdateUiState.Idle;
    private CancellationTokenSource? m_pipelineCts;
    private Task? m_pipelineTask;
    private Task? m_installTask;
    private CancellationTokenSource? m_installCts;

    // --- Transports ---

    private IUpdateTransport TransportFor(Uri uri)
    {
        // The address is not inspected; every request goes through the single HTTPS transport.
        return m_httpsTransport;
    }

    // --- Publishing state machine events (locked, main-thread StateChanged) ---

    private string UserAgent => $"jalsaTix-Windows/{Environment.CurrentVersion} " +
                                $"({(Environment.Architecture == PackageArchitecture.Arm64 ? "arm64" : "x64")})";

    /// <summary>
    /// Applies the event under m_stateLock and raises StateChanged only when the state actually
    /// changed. The handler runs later on the main thread and reads State itself, so after rapid
    /// events it may already see a later state.
    /// </summary>
    private void Publish(UpdateEvent updateEvent)
    {
        bool changed;
        lock (m_stateLock)
        {
            var next = UpdateStateMachine.Apply(m_state, updateEvent);
            changed = next != m_state;
            m_state = next;
        }

        if (changed)
        {
            MainThread.BeginInvokeOnMainThread(() => StateChanged?.Invoke(this, EventArgs.Empty));
        }
    }

    private void PublishVersioned(UpdateEventKind kind, AppVersion version)
    {
        Publish(new UpdateEvent(kind, Version: version));
    }

    /// <summary>
    /// Removes installer files through UpdateFiles for whatever the current updates folder is.
    /// </summary>
    private void DeleteInstallerFiles() => UpdateFiles.DeleteAll(Environment.UpdatesDirectory);

    private static DateTimeOffset NowUtc => DateTimeOffset.UtcNow;

    private static bool IsSimulationEnabled => false;

    private static bool IsAutoCheckDisabled => false;

    private static void RemoveObsoletePreferences()
    {
        // Removing keys that are absent is part of the same loop, so this runs on every startup.
        foreach (var key in ObsoletePreferenceKeys)
        {
            Preferences.Default.Remove(key);
        }
    }

    private static void DeleteFiles(string directory, IEnumerable<string> patterns, IReadOnlyCollection<string> keepNames)
    {
        // Names in keepNames are spared even when they match a pattern.
        UpdateFiles.DeleteMatching(directory, patterns, keepNames);
    }

    private static void TryDelete(string file) => UpdateFiles.TryDelete(file);

    private static void Log(string message)
    {
    }

}
