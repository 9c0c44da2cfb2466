using System.Net.Http;
using System.Text.Json;
using jalsaTix.Services.Auth;

namespace jalsaTix.Services.GoogleAuth;

/// <summary>
/// Static facade for the Google provider: refreshes the stored tokens through the
/// Google token endpoint. Token type stays <see cref="OAuthTokenResponse"/>.
/// </summary>
public static class GoogleAuthService
{
    /// <summary>
    /// Google token endpoint.
    /// </summary>
    private static readonly string TokenUrl = ApiBaseUrl.Rebase("https://oauth2.googleapis.com/token");

    /// <summary>
    /// Full token refresh: exchange the stored refresh_token (grant_type=refresh_token)
    /// for a fresh access_token and persist the response.
    /// </summary>
    /// <returns><see cref="RefreshStatus.ReloginRequired"/> when no refresh_token is stored or the refresh is rejected (invalid_grant);
    /// <see cref="RefreshStatus.Failed"/> on transport errors / non-success responses.</returns>
    public static async Task<RefreshStatus> RefreshStoredTokensAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a refresh_token there is nothing to exchange, so any leftover access token
            // is cleared and the user must sign in again.
            var storedRefreshToken = await GoogleTokenStorage.GetRefreshTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(storedRefreshToken))
            {
                GoogleTokenStorage.ClearTokens();
                return RefreshStatus.ReloginRequired;
            }

            var config = new GoogleAuthConfig();

            // No client_secret is sent; the refresh relies on the installed-app client type.
            var formData = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = storedRefreshToken,
                ["client_id"] = config.ClientId
            };

            // A short-lived client is created and disposed per refresh.
            using var httpClient = new HttpClient();
            using var content = new FormUrlEncodedContent(formData);
            using var response = await httpClient.PostAsync(TokenUrl, content, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check, so an error payload can be inspected for
            // invalid_grant.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // invalid_grant — the refresh token itself is revoked/expired.
                if (responseText.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase))
                {
                    // The grant is dead, so tokens and cached profile data are dropped together
                    // and no stale name or photo outlives the sign-out.
                    GoogleTokenStorage.ClearTokens();
                    GoogleUserInfoService.ClearCachedUserInfo();
                    return RefreshStatus.ReloginRequired;
                }

                // Other errors such as 5xx or rate limits keep the stored tokens so a later retry
                // can still succeed.
                return RefreshStatus.Failed;
            }

            var tokenResponse = JsonSerializer.Deserialize<OAuthTokenResponse>(responseText);
            // A 200 response without an access_token is treated as a failure and is not persisted
            // over the existing tokens.
            if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                return RefreshStatus.Failed;
            }

            await GoogleTokenStorage.SaveTokensAsync(tokenResponse).ConfigureAwait(false);
            return RefreshStatus.Success;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller.
            throw;
        }
        catch (Exception)
        {
            // Network/timeout failure — keep the stored tokens.
            return RefreshStatus.Failed;
        }
    }
}
