/*
 * Calls the VK ID OAuth endpoints to exchange an authorization code, refresh tokens, log out and
 * fetch user info, all through one HttpClient that the instance owns. Each public method builds a
 * string dictionary of form fields and passes it to a shared generic helper, which posts it
 * form-encoded and deserializes the JSON reply. Failed requests come back as null, or as false for
 * logout, and do not throw, so callers must check results. Dispose the instance to release the
 * HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using jalsaTix.Models;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Minimal VK ID API client.
/// Handles token exchange, refresh, logout, and user info retrieval.
/// </summary>
public sealed class VKIDApiClient : IDisposable
{
    /// <summary>
    /// Static, so it is computed once per process, and relative endpoint paths such as
    /// "/oauth2/auth" resolve against it.
    /// </summary>
    private static readonly string BaseUrl = Auth.ApiBaseUrl.Rebase("https://id.vk.ru");
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Lets Dispose be called more than once without disposing the HttpClient twice.
    /// </summary>
    private bool _disposed;

    public VKIDApiClient()
    {
        _httpClient = new HttpClient { BaseAddress = new Uri(BaseUrl) };
    }

    /// <summary>
    /// Exchange authorization code for access and refresh tokens.
    /// </summary>
    public async Task<VKIDTokenExchangeResult?> ExchangeCodeForTokensAsync(
        string code,
        string codeVerifier,
        string redirectUri,
        int clientId,
        string deviceId,
        string state,
        CancellationToken cancellationToken = default)
    {
        // Code exchange and refresh both post to "/oauth2/auth", and the grant_type field tells
        // the server which one is meant.
        var parameters = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = codeVerifier,
            ["redirect_uri"] = redirectUri,
            ["code"] = code,
            ["client_id"] = clientId.ToString(),
            ["device_id"] = deviceId,
            ["state"] = state
        };

        // A 2xx reply that carries an error body still deserializes: Error is set and the token
        // fields stay empty, so callers should check Error as well as null.
        return await PostAsync<VKIDTokenExchangeResult>("/oauth2/auth", parameters, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh access token using refresh token.
    /// </summary>
    public async Task<VKIDTokenExchangeResult?> RefreshTokensAsync(
        string refreshToken,
        int clientId,
        string deviceId,
        string state,
        string scope = "vkid.personal_info email",
        CancellationToken cancellationToken = default)
    {
        // Refresh also sends scope, and by default it asks again for personal info and email.
        var parameters = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = clientId.ToString(),
            ["device_id"] = deviceId,
            ["state"] = state,
            ["scope"] = scope
        };

        return await PostAsync<VKIDTokenExchangeResult>("/oauth2/auth", parameters, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Logout (revoke tokens) on VK ID server.
    /// </summary>
    public async Task<bool> LogoutAsync(
        string accessToken,
        int clientId,
        CancellationToken cancellationToken = default)
    {
        var parameters = new Dictionary<string, string>
        {
            ["access_token"] = accessToken,
            ["client_id"] = clientId.ToString()
        };

        var result = await PostAsync<VKIDResponseResult>("/oauth2/logout", parameters, cancellationToken)
            .ConfigureAwait(false);

        // True only for a 2xx reply whose JSON has response equal to 1. A failed request, an error
        // body or any other value gives false.
        return result?.Response == 1;
    }

    /// <summary>
    /// Get user information using access token.
    /// </summary>
    public async Task<VKIDUserInfo?> GetUserInfoAsync(
        string accessToken,
        int clientId,
        CancellationToken cancellationToken = default)
    {
        var parameters = new Dictionary<string, string>
        {
            ["access_token"] = accessToken,
            ["client_id"] = clientId.ToString()
        };

        var result = await PostAsync<VKIDUserInfoResult>("/oauth2/user_info", parameters, cancellationToken)
            .ConfigureAwait(false);

        // Null when the request failed or the body had no user object.
        return result?.User;
    }

    /// <summary>
    /// The class constraint lets the helper return null for every failure path.
    /// </summary>
    private async Task<T?> PostAsync<T>(
        string endpoint,
        Dictionary<string, string> parameters,
        CancellationToken cancellationToken) where T : class
    {
        try
        {
            using var content = new FormUrlEncodedContent(parameters);
            using var response = await _httpClient.PostAsync(endpoint, content, cancellationToken)
                .ConfigureAwait(false);

            // The body is read before the status check, so error replies are read and then
            // discarded.
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return null;

            // Uses default serializer options, so it matches names case-sensitively, and the
            // JsonPropertyName attributes on the models do the mapping. A literal JSON null also
            // yields null.
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that callers can tell it apart from failure. HttpClient
            // timeouts surface as TaskCanceledException, so they propagate here as well.
            throw;
        }
        catch (Exception)
        {
            // Network errors and malformed JSON are swallowed and reported as null.
            return null;
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _httpClient.Dispose();
            _disposed = true;
        }
    }
}
