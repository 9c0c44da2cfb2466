namespace jalsaTix.ItemDataLib.Totp;

/// <summary>Шаг времени TOTP в данный момент: счётчик и секунды до следующего шага (1..период).</summary>
public readonly record struct TotpMoment(long Counter, int SecondsLeft);

public static class TotpTimeline
{
    /// <summary>
    /// Counter = floor(unix seconds / period), as <see cref="TotpCodeCalculator.ComputeAt"/> counts.
    /// With period 30, 59 s past the epoch is counter 1 with 1 second left.
    /// </summary>
    public static TotpMoment At(DateTimeOffset utcNow, int period)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(period);
        long seconds = utcNow.ToUnixTimeSeconds();
        long counter = (long)Math.Floor(seconds / (double)period);
        return new TotpMoment(counter, (int)(period - (seconds - counter * period)));
    }
}
