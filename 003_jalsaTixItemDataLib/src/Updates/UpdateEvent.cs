namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Command messages into the update state holder.
/// </summary>
public sealed record UpdateEvent(
    UpdateEventKind Kind,
    bool IsManual = false,
    AppVersion? Version = null,
    int ProgressPercent = 0,
    UpdateFailureReason? Reason = null,
    long RequiredBytes = 0,
    InstallFailureDetail? InstallFailure = null);
