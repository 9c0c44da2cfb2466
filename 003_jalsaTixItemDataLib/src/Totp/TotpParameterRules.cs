using System.Globalization;

namespace jalsaTix.ItemDataLib.Totp;

/// <summary>
/// Допустимые параметры TOTP и их текстовые формы: имя в хранилище и в otpauth
/// ("SHA1"), отображаемое имя ("SHA-1").
/// </summary>
public static class TotpParameterRules
{
    /// <summary>Digit counts the form offers and the calculator accepts.</summary>
    public static IReadOnlyList<int> AllowedDigits { get; } = new[] { 6, 7, 8 };

    /// <summary>Periods the form offers.</summary>
    public static IReadOnlyList<int> StandardPeriods { get; } = new[] { 15, 30, 60 };

    /// <summary>
    /// Null or blank means "not given" and yields the default algorithm; otherwise the trimmed
    /// name must be SHA1, SHA256 or SHA512 in any case, else null.
    /// </summary>
    public static TotpAlgorithm? ParseAlgorithm(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return TotpParameters.Default.Algorithm;
        }

        return text.Trim().ToUpperInvariant() switch
        {
            "SHA1" => TotpAlgorithm.Sha1,
            "SHA256" => TotpAlgorithm.Sha256,
            "SHA512" => TotpAlgorithm.Sha512,
            _ => null
        };
    }

    /// <summary>The name stored in <c>TOTPItem.Algorithm</c> and written to otpauth links.</summary>
    public static string StorageName(TotpAlgorithm algorithm) => algorithm switch
    {
        TotpAlgorithm.Sha1 => "SHA1",
        TotpAlgorithm.Sha256 => "SHA256",
        TotpAlgorithm.Sha512 => "SHA512",
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "Неизвестный алгоритм TOTP.")
    };

    public static string DisplayName(TotpAlgorithm algorithm) => algorithm switch
    {
        TotpAlgorithm.Sha1 => "SHA-1",
        TotpAlgorithm.Sha256 => "SHA-256",
        TotpAlgorithm.Sha512 => "SHA-512",
        _ => algorithm.ToString()
    };

    public static bool IsAllowedDigits(int digits) => AllowedDigits.Contains(digits);

    public static bool IsValidPeriod(int period) => period > 0;

    /// <summary>
    /// Parameters of a stored record: each value that does not parse or is not allowed falls
    /// back to its default on its own, so a legacy period outside the standard list is kept.
    /// </summary>
    public static TotpParameters FromItem(string? algorithm, int digits, int period) =>
        new(ParseAlgorithm(algorithm) ?? TotpParameters.Default.Algorithm,
            IsAllowedDigits(digits) ? digits : TotpParameters.Default.Digits,
            IsValidPeriod(period) ? period : TotpParameters.Default.Period);

    /// <summary>
    /// The standard periods, plus <paramref name="current"/> in ascending order when it is a valid
    /// period outside the list, so a legacy value can still be shown and kept.
    /// </summary>
    public static IReadOnlyList<int> PeriodOptions(int current)
    {
        if (!IsValidPeriod(current) || StandardPeriods.Contains(current))
        {
            return StandardPeriods;
        }

        return StandardPeriods.Append(current).Order().ToArray();
    }
}
