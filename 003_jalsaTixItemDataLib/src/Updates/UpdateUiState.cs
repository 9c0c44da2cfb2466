namespace jalsaTix.ItemDataLib.Updates;

/// <summary>Minimal immutable view model of the update state.</summary>
public sealed record UpdateUiState(
    UpdateUiPhase Phase,
    AppVersion? TargetVersion = null,
    int ProgressPercent = 0,
    UpdateFailureReason? Failure = null,
    long RequiredBytes = 0,
    InstallFailureDetail? InstallFailure = null)
{
    /// <summary>
    /// Shared starting state: Idle phase, no target version, zero progress and no failure; Reset
    /// and completed checks return here.
    /// </summary>
    public static UpdateUiState Idle { get; } = new(UpdateUiPhase.Idle);
}
