using jalsaTix.ItemDataLib.Account;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Результат Аккаунт-окна: вид исхода и, при входе по почте, его результат.
/// </summary>
public sealed record AccountWindowResult(
    AccountWindowResultKind Kind,
    EmailAuthResultDto? Email = null)
{
    /// <summary>
    /// Текстовое представление исхода.
    /// </summary>
    public string SandboxText => $"Account:{Kind}";
}
