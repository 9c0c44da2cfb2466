/*
 * Computes the next update UI state from the current state and one event, without changing either
 * input. Apply dispatches on the event kind, and most kinds only take effect when the current
 * phase is in an allowed set; otherwise the current state comes back unchanged, so late or
 * out-of-order events are dropped. Check start, check failure, download failure and verification
 * failure go through helpers that apply their own phase checks. Callers must pass each returned
 * state back in as current for the next event.
 */
namespace jalsaTix.ItemDataLib.Updates;

public static class UpdateStateMachine
{
    public static UpdateUiState Apply(UpdateUiState current, UpdateEvent updateEvent)
    {
        var phase = current.Phase;
        // The event's version wins, falling back to the current target. DownloadStarted,
        // ReadyForInstall, DeferredRestored and both install-attempt arms use this value, while
        // DevBuildDetected and NotInstalledDetected take the event's version with no fallback.
        var version = updateEvent.Version ?? current.TargetVersion;

        // Each guarded arm sits before an unguarded arm of the same kind that returns current, so
        // phases outside the guard fall through to the later arm.
        return updateEvent.Kind switch
        {
            UpdateEventKind.CheckStarted => ApplyCheckStarted(current, updateEvent.IsManual),
            UpdateEventKind.CheckFailed => ApplyCheckFailed(current, updateEvent),
            UpdateEventKind.CheckCompleted => phase is UpdateUiPhase.Checking
                ? UpdateUiState.Idle
                : current,
            UpdateEventKind.UpToDate when phase is UpdateUiPhase.Idle or UpdateUiPhase.Checking or
                UpdateUiPhase.Failed or UpdateUiPhase.Deferred =>
                new UpdateUiState(UpdateUiPhase.UpToDate),
            UpdateEventKind.UpToDate => current,
            UpdateEventKind.DevBuildDetected when phase is UpdateUiPhase.Idle or
                UpdateUiPhase.Checking or UpdateUiPhase.UpToDate or UpdateUiPhase.Failed =>
                new UpdateUiState(UpdateUiPhase.DevBuildNotice, updateEvent.Version),
            UpdateEventKind.DevBuildDetected => current,
            UpdateEventKind.NotInstalledDetected when phase is UpdateUiPhase.Idle or
                UpdateUiPhase.Checking or UpdateUiPhase.UpToDate or
                UpdateUiPhase.NotInstalledNotice or UpdateUiPhase.Failed =>
                new UpdateUiState(UpdateUiPhase.NotInstalledNotice, updateEvent.Version),
            UpdateEventKind.NotInstalledDetected => current,
            UpdateEventKind.DownloadStarted when phase is UpdateUiPhase.WaitingInstall =>
                current,
            UpdateEventKind.DownloadStarted => new UpdateUiState(
                UpdateUiPhase.Downloading,
                version),
            UpdateEventKind.DownloadProgress when phase is UpdateUiPhase.Downloading =>
                current with { ProgressPercent = Math.Clamp(updateEvent.ProgressPercent, 0, 100) },
            UpdateEventKind.DownloadProgress => current,
            UpdateEventKind.NotEnoughSpace when phase is UpdateUiPhase.Idle or
                UpdateUiPhase.Checking or UpdateUiPhase.Downloading =>
                new UpdateUiState(
                    UpdateUiPhase.Failed,
                    Failure: UpdateFailureReason.NotEnoughSpace,
                    RequiredBytes: updateEvent.RequiredBytes),
            UpdateEventKind.NotEnoughSpace => current,
            UpdateEventKind.DownloadFailed => FailDownloading(
                current,
                UpdateFailureReason.Interrupted),
            UpdateEventKind.VerificationFailed => FailVerification(current),
            UpdateEventKind.ReadyForInstall when phase is UpdateUiPhase.Idle or
                UpdateUiPhase.Downloading or UpdateUiPhase.Failed =>
                new UpdateUiState(UpdateUiPhase.Ready, version),
            UpdateEventKind.ReadyForInstall => current,
            UpdateEventKind.OfferPostponed when phase is UpdateUiPhase.Ready =>
                new UpdateUiState(UpdateUiPhase.Deferred, current.TargetVersion),
            UpdateEventKind.OfferPostponed => current,
            UpdateEventKind.DeferredRestored when phase is UpdateUiPhase.Idle =>
                new UpdateUiState(UpdateUiPhase.Deferred, version),
            UpdateEventKind.DeferredRestored => current,
            UpdateEventKind.InstallWaiting when phase is UpdateUiPhase.Ready or
                UpdateUiPhase.Deferred or UpdateUiPhase.WaitingInstall =>
                new UpdateUiState(UpdateUiPhase.WaitingInstall, current.TargetVersion),
            UpdateEventKind.InstallWaiting => current,
            UpdateEventKind.InstallDeclined when phase is UpdateUiPhase.Ready or
                UpdateUiPhase.Deferred or UpdateUiPhase.WaitingInstall =>
                new UpdateUiState(UpdateUiPhase.Deferred, current.TargetVersion),
            UpdateEventKind.InstallDeclined => current,
            UpdateEventKind.InstallAttemptFailed => new UpdateUiState(
                UpdateUiPhase.Deferred,
                version),
            UpdateEventKind.InstallAttemptsExhausted => new UpdateUiState(
                UpdateUiPhase.Failed,
                version,
                Failure: UpdateFailureReason.InstallFailed,
                InstallFailure: updateEvent.InstallFailure),
            UpdateEventKind.Reset => UpdateUiState.Idle,
            _ => current
        };
    }

    /// <summary>
    /// A manual check may restart from Idle, Checking, UpToDate, either notice or Failed, but not
    /// during a download or an install offer; for example, a manual check during Downloading leaves
    /// the state as is. An automatic check only starts from Idle.
    /// </summary>
    private static UpdateUiState ApplyCheckStarted(UpdateUiState current, bool isManual)
    {
        var canCheck = isManual
            ? current.Phase is UpdateUiPhase.Idle or UpdateUiPhase.Checking or
                UpdateUiPhase.UpToDate or UpdateUiPhase.DevBuildNotice or
                UpdateUiPhase.NotInstalledNotice or UpdateUiPhase.Failed
            : current.Phase is UpdateUiPhase.Idle;

        return canCheck ? new UpdateUiState(UpdateUiPhase.Checking) : current;
    }

    /// <summary>
    /// Only a check in progress can fail; a late failure after the phase moved on is ignored.
    /// Automatic failures fall back silently to Idle, while manual ones surface Failed, defaulting
    /// to CheckUnreachable when no reason is given.
    /// </summary>
    private static UpdateUiState ApplyCheckFailed(UpdateUiState current, UpdateEvent updateEvent)
    {
        if (current.Phase is not UpdateUiPhase.Checking)
            return current;

        return updateEvent.IsManual
            ? new UpdateUiState(
                UpdateUiPhase.Failed,
                Failure: updateEvent.Reason ?? UpdateFailureReason.CheckUnreachable)
            : UpdateUiState.Idle;
    }

    /// <summary>
    /// A download failure only counts while Downloading and keeps the target version. Progress
    /// resets to 0 because a fresh state is built.
    /// </summary>
    private static UpdateUiState FailDownloading(
        UpdateUiState current,
        UpdateFailureReason reason)
        => current.Phase is UpdateUiPhase.Downloading
            ? new UpdateUiState(UpdateUiPhase.Failed, current.TargetVersion, Failure: reason)
            : current;

    /// <summary>
    /// A verification failure is accepted from Idle, Downloading, Ready, Deferred, WaitingInstall
    /// or Failed. It is ignored during Checking, UpToDate and the notice phases.
    /// </summary>
    private static UpdateUiState FailVerification(UpdateUiState current)
        => current.Phase is UpdateUiPhase.Idle or UpdateUiPhase.Downloading or
            UpdateUiPhase.Ready or UpdateUiPhase.Deferred or UpdateUiPhase.WaitingInstall or
            UpdateUiPhase.Failed
            ? new UpdateUiState(
                UpdateUiPhase.Failed,
                current.TargetVersion,
                Failure: UpdateFailureReason.VerificationFailed)
            : current;
}
