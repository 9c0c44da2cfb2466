using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Services.TBankAuth;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Универсальная проверка активной сессии — не привязана к конкретному
/// клиенту облака и не использует SecureStorage напрямую. Проверяет
/// TalvetecSession и все OAuth-провайдеры по очереди.
/// </summary>
public static class AuthState
{
    /// <summary>
    /// Истина, если хотя бы один аккаунт авторизован.
    /// </summary>
    public static async Task<bool> IsAuthenticatedAsync()
    {
        // Checks run in a fixed order and stop at the first signed-in account, so the e-mail
        // session wins over any external account that is also signed in.
        if (await TalvetecSession.IsAuthenticatedAsync())
            return true;

        if (await GoogleTokenStorage.IsAuthenticatedAsync())
            return true;

        if (await VKIDTokenStorage.IsAuthenticatedAsync())
            return true;

        if (await TBankTokenStorage.IsAuthenticatedAsync())
            return true;

        return false;
    }

    /// <summary>
    /// Строковый идентификатор основного метода для UI: "email", "google",
    /// "vkid", "tbank" или null.
    /// </summary>
    public static async Task<string> GetActiveLoginMethodAsync()
    {
        // This order must match IsAuthenticatedAsync; if the two differ, the UI could show a
        // method that is not the one the sign-in check found first.
        if (await TalvetecSession.IsAuthenticatedAsync())
            return "email";

        if (await GoogleTokenStorage.IsAuthenticatedAsync())
            return "google";

        if (await VKIDTokenStorage.IsAuthenticatedAsync())
            return "vkid";

        if (await TBankTokenStorage.IsAuthenticatedAsync())
            return "tbank";

        // Returns null only when no account is signed in, so callers must handle null and not
        // treat it as an empty method name.
        return null;
    }
}

/// <summary>
/// Состояние аутентификации для отображения в UI.
/// </summary>
public sealed record AuthUiState(
    bool IsGoogle,
    bool IsVk,
    bool IsEmail,
    string DisplayText)
{
    /// <summary>
    /// Истина, если хотя бы один аккаунт авторизован.
    /// </summary>
    public bool IsAuthenticated => IsGoogle || IsVk || IsEmail;
}
