namespace jalsaTix.ItemDataLib.Totp;

/// <summary>Итог проверки ключа в форме: вид и текущий код (пустой, если ключ не годен).</summary>
public sealed record TotpKeyCheckResult(TotpKeyCheckKind Kind, string Code)
{
    /// <summary>Nothing entered, nothing checked.</summary>
    public static TotpKeyCheckResult None { get; } = new(TotpKeyCheckKind.None, string.Empty);
}

/// <summary>
/// Проверка ключа, который вводят в форму: ключ годен, когда он декодируется из Base32 и с
/// выбранными параметрами даёт код на момент <c>now</c>.
/// </summary>
public static class TotpKeyCheck
{
    public static TotpKeyCheckResult Evaluate(string? secret, TotpParameters parameters, DateTimeOffset now)
    {
        string normalized = TotpSecret.Normalize(secret);
        if (TotpSecret.Validate(normalized) == TotpSecretStatus.Empty)
            return TotpKeyCheckResult.None;

        // Digits and period the calculator cannot use make the key unusable, the same as a bad key.
        if (!TotpSecret.TryDecode(normalized, out byte[] key)
            || !TotpParameterRules.IsAllowedDigits(parameters.Digits)
            || !TotpParameterRules.IsValidPeriod(parameters.Period))
        {
            return new TotpKeyCheckResult(TotpKeyCheckKind.Invalid, string.Empty);
        }

        try
        {
            return new TotpKeyCheckResult(TotpKeyCheckKind.Valid, TotpCodeCalculator.ComputeAt(key, parameters, now));
        }
        finally
        {
            Array.Clear(key);
        }
    }
}
