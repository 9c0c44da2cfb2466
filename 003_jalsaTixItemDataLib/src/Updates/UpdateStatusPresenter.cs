/*
 * Turns an UpdateUiState into an UpdateStatusView: resource keys with their arguments, plus which
 * buttons and progress bar are shown. Present chooses the view by phase; the Failed phase goes to
 * PresentFailure, which hands InstallFailed on to PresentInstallFailed. That last path is the only
 * one that sets a reason key or shows Retry. Every other view is built by View, which fills in the
 * defaults.
 */
using System.Globalization;

namespace jalsaTix.ItemDataLib.Updates;

public sealed record UpdateStatusView(
    string? StatusResourceKey,
    IReadOnlyList<string> StatusArguments,
    string? ReasonResourceKey,
    IReadOnlyList<string> ReasonArguments,
    bool IsCheckEnabled,
    bool IsInstallNowVisible,
    bool IsRetryVisible,
    bool IsOpenDownloadPageVisible,
    bool IsProgressVisible,
    double Progress);

/// <summary>
/// Строки состояния обновления.
/// Каждая строка получает ровно ОДИН именованный предикат
/// (фаза / причина / код выхода).
/// </summary>
public static class UpdateStatusPresenter
{
    public const string VersionResourceKey = "WindowsUpdateVersionLabel";
    private const long BytesPerMegabyte = 1024L * 1024L;

    public static UpdateStatusView Present(UpdateUiState state)
    {
        // A missing target version becomes an empty string argument rather than null.
        var version = state.TargetVersion?.ToString() ?? string.Empty;
        // Out-of-range progress is clamped. For example, 130 is shown as "100" and gives Progress
        // 1.0.
        var percent = Math.Clamp(state.ProgressPercent, 0, 100);

        // Only Checking and WaitingInstall disable the check button. Unknown phases fall back to
        // the same empty view as Idle.
        return state.Phase switch
        {
            UpdateUiPhase.Idle => View(null),
            UpdateUiPhase.Checking => View("WindowsUpdateStatusChecking", checkEnabled: false),
            UpdateUiPhase.UpToDate => View("WindowsUpdateStatusUpToDate"),
            UpdateUiPhase.DevBuildNotice => View("WindowsUpdateDevBuildNotice", V(version)),
            UpdateUiPhase.NotInstalledNotice => View("WindowsUpdateNotInstalledNotice", V(version), openDownloadPage: true),
            UpdateUiPhase.Downloading => View(
                "WindowsUpdateStatusDownloading",
                V(version, percent.ToString(CultureInfo.InvariantCulture)),
                progressVisible: true,
                progress: percent / 100.0),
            UpdateUiPhase.Ready => View("WindowsUpdateStatusReady", V(version), installNow: true),
            UpdateUiPhase.Deferred => View("WindowsUpdateStatusDeferred", V(version), installNow: true),
            UpdateUiPhase.WaitingInstall => View("WindowsUpdateStatusInstallAfterOperation", checkEnabled: false),
            UpdateUiPhase.Failed => PresentFailure(state, version),
            _ => View(null),
        };
    }

    public static string FormatMegabytes(long bytes)
    {
        // Megabytes round up. One byte gives 1, 1048576 gives 1, 1048577 gives 2, and zero or
        // negative sizes give 0.
        var megabytes = bytes <= 0
            ? 0L
            : bytes / BytesPerMegabyte + (bytes % BytesPerMegabyte > 0 ? 1 : 0);
        return megabytes.ToString(CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// Any failure reason not listed here, including new enum values, is shown as an interrupted
    /// update.
    /// </summary>
    private static UpdateStatusView PresentFailure(UpdateUiState state, string version) => state.Failure switch
    {
        UpdateFailureReason.CheckUnreachable => View("WindowsUpdateErrorCheckUnreachable"),
        UpdateFailureReason.CheckInvalid => View("WindowsUpdateErrorCheckInvalid"),
        UpdateFailureReason.NotAuthentic => View("WindowsUpdateErrorAuthenticity"),
        UpdateFailureReason.NotEnoughSpace => View("WindowsUpdateErrorNoSpace", V(FormatMegabytes(state.RequiredBytes))),
        UpdateFailureReason.VerificationFailed => View("WindowsUpdateErrorVerification"),
        UpdateFailureReason.InstallFailed => PresentInstallFailed(state, version),
        _ => View("WindowsUpdateErrorInterrupted"),
    };

    private static UpdateStatusView PresentInstallFailed(UpdateUiState state, string version)
    {
        // Pattern order matters. A Blocked failure that has a code reuses the exit-code key with
        // that code, while Blocked without a code uses the generic blocked key. ExitCode without a
        // code, or a null InstallFailure, falls through to Unknown.
        var (reasonKey, reasonArguments) = state.InstallFailure switch
        {
            { Class: InstallFailureClass.ExitCode, Code: { } exitCode } => ("WindowsUpdateInstallReasonCode", (IReadOnlyList<string>)V(exitCode.ToString(CultureInfo.InvariantCulture))),
            { Class: InstallFailureClass.Blocked, Code: { } blockHResult } => ("WindowsUpdateInstallReasonCode", (IReadOnlyList<string>)V(blockHResult.ToString(CultureInfo.InvariantCulture))),
            { Class: InstallFailureClass.Blocked } => ("WindowsUpdateInstallReasonBlocked", (IReadOnlyList<string>)[]),
            _ => ("WindowsUpdateInstallReasonUnknown", (IReadOnlyList<string>)[]),
        };
        // After an install failure, Check stays enabled and both Retry and the download page are
        // offered. Install Now and progress stay hidden.
        return new UpdateStatusView(
            "WindowsUpdateErrorInstallExhausted", V(version),
            reasonKey, reasonArguments,
            IsCheckEnabled: true, IsInstallNowVisible: false, IsRetryVisible: true,
            IsOpenDownloadPageVisible: true, IsProgressVisible: false, Progress: 0);
    }

    /// <summary>
    /// Lets call sites pass arguments inline as a string array.
    /// </summary>
    private static string[] V(params string[] values) => values;

    /// <summary>
    /// Defaults give a view with Check enabled, every other action hidden, no reason and zero
    /// progress.
    /// </summary>
    private static UpdateStatusView View(
        string? key,
        IReadOnlyList<string>? arguments = null,
        bool checkEnabled = true,
        bool installNow = false,
        bool openDownloadPage = false,
        bool progressVisible = false,
        double progress = 0) => new(
        key, arguments ?? [],
        ReasonResourceKey: null, ReasonArguments: [],
        IsCheckEnabled: checkEnabled,
        IsInstallNowVisible: installNow,
        IsRetryVisible: false,
        IsOpenDownloadPageVisible: openDownloadPage,
        IsProgressVisible: progressVisible,
        Progress: progress);
}
