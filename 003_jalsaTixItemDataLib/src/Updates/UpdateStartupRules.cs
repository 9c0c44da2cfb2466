/*
 * Decides what to do with a pending MSI update at startup and at exit, from the pending state, the
 * installer's last reported result and the running version. Process reconciles these into a
 * StartupProcessing, and its processed result mode then feeds RequiresInstallerCheck and
 * ChooseAction. Every counted failure goes through Failure, which caps FailedAttempts at
 * MaxAutomaticAttempts and moves the phase to Deferred or InstallFailed. ExitCauseRule turns
 * window messages into the ExitCause that DecideAtExit uses to hold back the helper. State changes
 * are returned as copies made with `with` expressions.
 */
using System;
using jalsaTix.Updater.Contract;

namespace jalsaTix.ItemDataLib.Updates;

public static class UpdateStartupRules
{
    /// <summary>
    /// With the value 2, a second counted failure sets the phase to InstallFailed, which stops
    /// automatic installs at startup and at close.
    /// </summary>
    public const int MaxAutomaticAttempts = 2;
    /// <summary>
    /// Suffix appended to a result mode so that BlocksStartupInstall refuses an install at startup
    /// on this run.
    /// </summary>
    public const string StartupBlockedMarker = "+blocked";

    /// <summary>
    /// A null pending state yields empty processing. If the running version has reached the pending
    /// version, the pending state is dropped and the third flag is set. An Updated notice is shown
    /// only when there is evidence of an install: a matching result, a recorded launch or the
    /// reboot flag. The version check comes before the result check, so a reached version wins even
    /// if the result reports a failure.
    /// </summary>
    public static StartupProcessing Process(UpdatePendingState? pending, InstallResult? result, AppVersion currentVersion, DateTimeOffset nowUtc)
    {
        if (pending == null)
        {
            return new StartupProcessing(null, null, false, false, null);
        }

        // Example: a result target of "2.1.0" matches a pending 2.1.0. An unparseable or different
        // target is ignored, and the processed mode stays null.
        bool resultMatches = result is not null
            && AppVersion.TryParse(result.TargetVersion, out AppVersion? resultVersion)
            && resultVersion == pending.Version;
        string? processedResultMode = resultMatches ? result!.Mode : null;

        if (currentVersion >= pending.Version)
        {
            PendingNotice? notice = resultMatches || pending.InstallLaunch is not null || pending.RebootRequired
                ? new PendingNotice(PendingNoticeKind.Updated, pending.Version, null, currentVersion)
                : null;
            return new StartupProcessing(null, notice, true, false, processedResultMode);
        }

        // Without a matching result, a recorded launch is treated as interrupted.
        if (!resultMatches)
        {
            return ApplyInterruption(pending, currentVersion, nowUtc);
        }

        return ApplyResult(pending, result!, currentVersion, nowUtc);
    }

    /// <summary>
    /// Every condition must hold. Reboot-required, exhausted attempts, a skip, or a result mode
    /// that blocks installs each rule out a startup install.
    /// </summary>
    public static bool RequiresInstallerCheck(UpdatePendingState? pending, InstallKind kind, bool skipRequested, string? processedResultMode)
    {
        return pending is not null
            && kind == InstallKind.Msi
            && pending.Phase is PendingPhase.Ready or PendingPhase.Deferred
            && pending.FailedAttempts < MaxAutomaticAttempts
            && !pending.RebootRequired
            && !skipRequested
            && !BlocksStartupInstall(processedResultMode);
    }

    /// <summary>
    /// The order of checks matters. A download still running is resumed even if attempts are
    /// exhausted. Exhausted attempts are checked before a skip request, so a skip cannot keep the
    /// phase at Ready.
    /// </summary>
    public static StartupChoice ChooseAction(UpdatePendingState? pending, InstallKind kind, bool isSimulation, bool skipRequested, string? processedResultMode, InstallerFileCheck fileCheck)
    {
        if (pending is null || kind != InstallKind.Msi || isSimulation)
        {
            return new StartupChoice(pending, StartupInstallAction.None, false);
        }

        if (pending.Phase == PendingPhase.Downloading)
        {
            return new StartupChoice(pending, StartupInstallAction.ResumeDownload, false);
        }

        if (pending.FailedAttempts >= MaxAutomaticAttempts)
        {
            // Example: with FailedAttempts at 2, a Ready state is rewritten to InstallFailed.
            return new StartupChoice(pending with { Phase = PendingPhase.InstallFailed }, StartupInstallAction.None, false);
        }

        if (skipRequested)
        {
            // Only Ready becomes Deferred; other phases, such as InstallFailed, are kept.
            PendingPhase phase = pending.Phase == PendingPhase.Ready ? PendingPhase.Deferred : pending.Phase;
            return new StartupChoice(pending with { Phase = phase }, StartupInstallAction.None, false);
        }

        if (!RequiresInstallerCheck(pending, kind, skipRequested, processedResultMode))
        {
            return new StartupChoice(pending, StartupInstallAction.None, false);
        }

        // The file check is consulted only after every other gate passes. A bad file drops the
        // pending state and sets the third flag.
        if (fileCheck != InstallerFileCheck.Ok)
        {
            return new StartupChoice(null, StartupInstallAction.None, true);
        }

        return new StartupChoice(pending, StartupInstallAction.InstallAtStartup, false);
    }

    /// <summary>
    /// The recorded launch is what Process later uses to detect an interrupted install.
    /// </summary>
    public static UpdatePendingState MarkLaunched(UpdatePendingState pending, string mode, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(pending);
        return pending with { InstallLaunch = new InstallLaunchInfo(mode, nowUtc) };
    }

    /// <summary>
    /// A helper that could not be started counts as a Blocked failure and uses up an attempt.
    /// </summary>
    public static LaunchFailureResult ApplyLaunchFailure(UpdatePendingState pending, int? win32Error, AppVersion runningVersion, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(pending);
        return Failure(pending, InstallFailureClass.Blocked, win32Error, runningVersion, nowUtc);
    }

    /// <summary>
    /// No helper is launched during a session end, under Restart Manager, during shutdown, while an
    /// installer is busy, or while the helper already runs.
    /// </summary>
    public static ExitDecision DecideAtExit(UpdatePendingState? pending, InstallKind kind, ExitIntent intent, ExitCause cause, bool isShuttingDown, bool isInstallerBusy, bool isHelperRunning)
    {
        if (kind != InstallKind.Msi || pending is null || !IsInstallable(pending, intent))
        {
            return ExitDecision.None;
        }

        if (cause == ExitCause.SessionEnding || isShuttingDown || cause == ExitCause.RestartManager || isInstallerBusy || isHelperRunning)
        {
            return ExitDecision.None;
        }

        return intent == ExitIntent.InstallNow ? ExitDecision.LaunchHelperNow : ExitDecision.LaunchHelperClose;
    }

    /// <summary>
    /// InstallNow also accepts InstallFailed and ignores the attempt count and reboot flag. Other
    /// intents use the same gates as the startup install.
    /// </summary>
    private static bool IsInstallable(UpdatePendingState pending, ExitIntent intent)
    {
        if (intent == ExitIntent.InstallNow)
        {
            return pending.Phase is PendingPhase.Ready or PendingPhase.Deferred or PendingPhase.InstallFailed;
        }
        return pending.Phase is PendingPhase.Ready or PendingPhase.Deferred
            && pending.FailedAttempts < MaxAutomaticAttempts
            && !pending.RebootRequired;
    }

    private static StartupProcessing ApplyResult(UpdatePendingState pending, InstallResult result, AppVersion current, DateTimeOffset now)
    {
        string mode = result.Mode;
        // Any reported result clears the recorded launch and the interruption count.
        var idle = pending with { InstallLaunch = null, Interruptions = 0 };

        switch (result.Outcome)
        {
            case "msiexecExited":
                return ApplyExitCode(pending, idle, result, current, now);
            case "msiexecNotStarted":
                return Spent(pending, InstallFailureClass.Blocked, result.Win32Error, current, now, mode);
            case "timeout":
                return Spent(pending, InstallFailureClass.Unknown, null, current, now, mode);
            case "skipped":
                // A skipped install is deferred, and its mode is marked so that it is not retried
                // at startup on this run.
                return new StartupProcessing(idle with { Phase = PendingPhase.Deferred }, null, false, false, mode + StartupBlockedMarker);
            case "appRemoved":
                return new StartupProcessing(null, null, false, false, mode);
            // verifyFailed drops the pending state and sets both flags.
            case "verifyFailed":
                // verifyFailed intentionally does not mutate or return pending state from ApplyResult.
                return new StartupProcessing(null, null, true, true, mode);
            // Unrecognised outcomes keep the state idle without counting a failure.
            default:
                return new StartupProcessing(idle, null, false, false, mode);
        }
    }

    private static StartupProcessing ApplyExitCode(UpdatePendingState pending, UpdatePendingState idle, InstallResult result, AppVersion current, DateTimeOffset now)
    {
        // An exit with no exit code counts as an Unknown failure.
        if (result.MsiExitCode is not int code)
        {
            return Spent(pending, InstallFailureClass.Unknown, null, current, now, result.Mode);
        }

        // RebootRequired keeps the update with the flag set, which then blocks automatic installs.
        // Busy keeps it idle without using an attempt. Any other exit code is counted as a failure
        // with that code.
        return MsiExitCodes.Classify(code) switch
        {
            MsiExitClass.RebootRequired => new StartupProcessing(idle with { RebootRequired = true }, null, false, false, result.Mode),
            MsiExitClass.Busy => new StartupProcessing(idle, null, false, false, result.Mode),
            _ => Spent(pending, InstallFailureClass.ExitCode, code, current, now, result.Mode)
        };
    }

    /// <summary>
    /// Example: Interruptions 0 with a launch recorded becomes 1 and the launch is cleared so it
    /// can retry. If the next startup finds a launch again, the count reaches 2 and it is counted
    /// as an Unknown failure.
    /// </summary>
    private static StartupProcessing ApplyInterruption(UpdatePendingState pending, AppVersion current, DateTimeOffset now)
    {
        if (pending.InstallLaunch is null)
        {
            return new StartupProcessing(pending, null, false, false, null);
        }

        int interruptions = pending.Interruptions + 1;
        if (interruptions > 1)
        {
            LaunchFailureResult failure = Failure(pending, InstallFailureClass.Unknown, null, current, now);
            return new StartupProcessing(failure.Pending, failure.Notice, false, false, null);
        }

        return new StartupProcessing(pending with { InstallLaunch = null, Interruptions = interruptions }, null, false, false, null);
    }

    private static StartupProcessing Spent(UpdatePendingState pending, InstallFailureClass failureClass, int? code, AppVersion current, DateTimeOffset now, string mode)
    {
        LaunchFailureResult failure = Failure(pending, failureClass, code, current, now);
        // Only "close" is marked. "now" and "startup" already block in BlocksStartupInstall, so
        // "close" becomes "close+blocked".
        string resultMode = mode == "close" ? mode + StartupBlockedMarker : mode;
        return new StartupProcessing(failure.Pending, failure.Notice, false, false, resultMode);
    }

    private static LaunchFailureResult Failure(UpdatePendingState pending, InstallFailureClass failureClass, int? code, AppVersion running, DateTimeOffset now)
    {
        // Example: 0 becomes 1 with the phase Deferred, 1 becomes 2 with the phase InstallFailed,
        // and Min keeps 2 at 2.
        int failedAttempts = Math.Min(pending.FailedAttempts + 1, MaxAutomaticAttempts);
        var spent = pending with
        {
            FailedAttempts = failedAttempts,
            Interruptions = 0,
            LastFailure = new InstallFailureInfo(failureClass, code, now),
            InstallLaunch = null,
            Phase = failedAttempts >= MaxAutomaticAttempts ? PendingPhase.InstallFailed : PendingPhase.Deferred
        };
        return new LaunchFailureResult(spent, new PendingNotice(PendingNoticeKind.InstallFailed, pending.Version, code, running));
    }

    /// <summary>
    /// A null mode never blocks. "now", "startup" and any mode ending in the marker do.
    /// </summary>
    private static bool BlocksStartupInstall(string? processedResultMode)
    {
        return processedResultMode is not null
            && (processedResultMode is "now" or "startup"
                || processedResultMode.EndsWith(StartupBlockedMarker, StringComparison.Ordinal));
    }
}

public static class ExitCauseRule
{
    public const uint WmQueryEndSession = 0x0011;
    public const uint WmEndSession = 0x0016;
    public const ulong EndSessionCloseApp = 1;

    /// <summary>
    /// This follows Win32 end-session messages. WM_ENDSESSION with wParam 0 means the session end
    /// was cancelled, so the exit is treated as a user exit. Otherwise the ENDSESSION_CLOSEAPP bit
    /// in lParam separates Restart Manager from a real session end. All other messages keep the
    /// current cause.
    /// </summary>
    public static ExitCause Classify(ExitCause current, uint messageId, ulong wParam, ulong lParam)
    {
        if (messageId == WmEndSession && wParam == 0)
        {
            return ExitCause.User;
        }
        return messageId switch
        {
            WmQueryEndSession or WmEndSession => (lParam & EndSessionCloseApp) != 0
                ? ExitCause.RestartManager
                : ExitCause.SessionEnding,
            _ => current
        };
    }
}

public sealed record InstallFailureInfo(InstallFailureClass Class, int? Code, DateTimeOffset AtUtc);

public sealed record InstallLaunchInfo(string Mode, DateTimeOffset AtUtc);

/// <summary>
/// When changed through Failure, FailedAttempts stays within 0 to MaxAutomaticAttempts.
/// Interruptions counts launches with no reported result since the last result or failure.
/// </summary>
public sealed record UpdatePendingState(
    AppVersion Version,
    string FileName,
    long Size,
    string Sha256,
    string? ETag,
    PendingPhase Phase,
    int FailedAttempts,
    int Interruptions,
    InstallFailureInfo? LastFailure,
    InstallLaunchInfo? InstallLaunch,
    bool RebootRequired);

public sealed record PendingNotice(PendingNoticeKind Kind, AppVersion Version, int? Code, AppVersion RunningVersion);
