using jalsaTix.Services.Auth;

namespace jalsaTix.Services.GoogleAuth;

/// <summary>
/// Public facade over the token storage for the Google OAuth provider:
/// a thin forwarding layer over a shared <see cref="OAuthTokenStorage"/>
/// bound to provider <c>google</c>.
/// </summary>
public static class GoogleTokenStorage
{
    /// <summary>
    /// A single storage instance under the key "google" shared by every caller for the lifetime of
    /// the process.
    /// </summary>
    private static readonly OAuthTokenStorage _storage = new("google");

    public static OAuthTokenStorage Instance => _storage;

    public static Task SaveTokensAsync(OAuthTokenResponse tokenResponse) => _storage.SaveTokensAsync(tokenResponse);

    public static Task<bool> IsAuthenticatedAsync() => _storage.IsAuthenticatedAsync();

    public static Task<string> GetAccessTokenAsync() => _storage.GetAccessTokenAsync();

    public static Task<string> GetRefreshTokenAsync() => _storage.GetRefreshTokenAsync();

    public static Task<bool> IsTokenExpiredAsync() => _storage.IsTokenExpiredAsync();

    public static Task<string> GetIdTokenAsync() => _storage.GetIdTokenAsync();

    public static void ClearTokens() => _storage.ClearTokens();
}
