using jalsaTix.Services.Auth;

namespace jalsaTix.Services.GoogleAuth;

/// <summary>
/// Конфигурация OAuth-клиента Google: собирает <see cref="OAuthConfig"/>
/// провайдера Google — endpoint авторизации, client_id, redirect URI и scope
/// (openid/email/profile).
/// </summary>
public sealed record GoogleAuthConfig
{
    /// <summary>
    /// URL авторизации Google.
    /// </summary>
    public string AuthorizeUrl { get; init; } = ApiBaseUrl.Rebase("https://accounts.google.com/o/oauth2/v2/auth");

    /// <summary>
    /// OAuth client id registered in Google Cloud Console.
    /// </summary>
    public string ClientId { get; init; } = "000000000000-yourgoogleclientid.apps.googleusercontent.com";

    /// <summary>
    /// Custom-scheme redirect URI derived from the client id.
    /// </summary>
    public string RedirectUri { get; init; } = "com.googleusercontent.apps.000000000000-yourgoogleclientid:/oauth2redirect";
    /// <summary>
    /// PKCE challenge method; S256 means the verifier is sent hashed with SHA-256 rather than in
    /// plain text.
    /// </summary>
    public string CodeChallengeMethod => "S256";

    /// <summary>
    /// Слепок этой конфигурации как <see cref="OAuthConfig"/> провайдера Google.
    /// </summary>
    public OAuthConfig ToOAuthConfig()
    {
        // A new instance is built on every call, so each caller gets its own parameter dictionary
        // and can change it without affecting others.
        return new OAuthConfig
        {
            ProviderName = "Google",
            AuthorizeUrl = AuthorizeUrl,
            ClientId = ClientId,
            RedirectUri = RedirectUri,
            DirectTokenUrl = ApiBaseUrl.Rebase("https://oauth2.googleapis.com/token"),
            CodeChallengeMethod = CodeChallengeMethod,
            AdditionalAuthParams = new Dictionary<string, string>
            {
                ["scope"] = "openid email profile",
                ["access_type"] = "offline",
                ["prompt"] = "consent"
            }
        };
    }
}
