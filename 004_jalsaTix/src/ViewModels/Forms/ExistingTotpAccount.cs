namespace jalsaTix.ViewModels.Forms;

/// <summary>
/// Существующая TOTP-запись.
/// </summary>
public readonly record struct ExistingTotpAccount(
    string Guid, string Issuer, string Account, string Secret);
