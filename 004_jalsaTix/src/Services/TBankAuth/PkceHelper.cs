/*
 * Keeps the obsolete TBankAuth PKCE calls working by forwarding each one unchanged to
 * Auth.PkceHelper.
 */
namespace jalsaTix.Services.TBankAuth;

/// <summary>
/// Устаревшая обёртка над jalsaTix.Services.Auth.PkceHelper.
/// </summary>
[Obsolete("Используйте jalsaTix.Services.Auth.PkceHelper")]
public static class PkceHelper
{
    public static string GenerateCodeVerifier() => Auth.PkceHelper.GenerateCodeVerifier();

    /// <summary>
    /// Any result or exception for codeVerifier comes straight from the Auth version.
    /// </summary>
    public static string GenerateCodeChallenge(string codeVerifier) =>
        Auth.PkceHelper.GenerateCodeChallenge(codeVerifier);
}
