using OtpNet;
using Hotp = OtpNet.Hotp;

namespace jalsaTix.ItemDataLib.Totp;

/// <summary>
/// Вычисление одноразового кода одной учётной записи по RFC 6238:
/// алгоритм, цифры и шаг задаются для записи.
/// </summary>
public static class TotpCodeCalculator
{
    public static string Compute(byte[] key, TotpParameters p, long counter)
    {
        var mode = ToOtpHashMode(p.Algorithm);
        // A TOTP code is the HOTP code for the time-derived counter, so the HOTP type is used
        // directly with the account's algorithm and digit count.
        var totp = new Hotp(key, mode, p.Digits);
        return totp.ComputeHOTP(counter);
    }

    /// <summary>Счётчик TOTP по времени: floor(unix / period).</summary>
    public static string ComputeAt(byte[] key, TotpParameters p, DateTimeOffset utc)
    {
        // Example: 59 seconds past the epoch with a 30-second period gives counter 1; 60 seconds
        // gives counter 2.
        var counter = (long)Math.Floor(utc.ToUnixTimeSeconds() / (double)p.Period);
        return Compute(key, p, counter);
    }

    /// <summary>
    /// Any algorithm value outside the three known ones throws rather than falling back to a
    /// default.
    /// </summary>
    private static OtpHashMode ToOtpHashMode(TotpAlgorithm algorithm) => algorithm switch
    {
        TotpAlgorithm.Sha1 => OtpHashMode.Sha1,
        TotpAlgorithm.Sha256 => OtpHashMode.Sha256,
        TotpAlgorithm.Sha512 => OtpHashMode.Sha512,
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "Неизвестный алгоритм TOTP.")
    };
}
