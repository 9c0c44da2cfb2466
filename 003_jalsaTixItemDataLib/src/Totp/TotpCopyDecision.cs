namespace jalsaTix.ItemDataLib.Totp;

/// <summary>
/// Какой код копировать: <see cref="Counter"/> — его шаг; при <see cref="CopyNext"/> это следующий
/// код, он вступит в силу через <see cref="ActivatesInSeconds"/> секунд.
/// </summary>
public readonly record struct TotpCopyChoice(long Counter, bool CopyNext, int ActivatesInSeconds);

public static class TotpCopyDecision
{
    /// <summary>
    /// A code with this many seconds or fewer left would expire before it is pasted, so the next one
    /// is copied instead.
    /// </summary>
    public const int NextCodeThresholdSeconds = 5;

    public static TotpCopyChoice Resolve(TotpMoment moment) =>
        moment.SecondsLeft <= NextCodeThresholdSeconds
            ? new TotpCopyChoice(moment.Counter + 1, true, moment.SecondsLeft)
            : new TotpCopyChoice(moment.Counter, false, 0);
}
