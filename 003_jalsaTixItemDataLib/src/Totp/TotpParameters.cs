namespace jalsaTix.ItemDataLib.Totp;

/// <summary>
/// Параметры кода одной учётной записи: алгоритм, число цифр и шаг в секундах.
/// </summary>
public readonly record struct TotpParameters(TotpAlgorithm Algorithm, int Digits, int Period)
{
    /// <summary>RFC 6238 defaults, the same as a new <c>TOTPItem</c>: SHA1, 6 digits, 30 seconds.</summary>
    public static TotpParameters Default { get; } = new(TotpAlgorithm.Sha1, 6, 30);
}
