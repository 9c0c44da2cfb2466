/*
 * Runs an OAuth authorization-code flow with PKCE for one configured provider and keeps the
 * resulting tokens in SecureStorage. BuildAuthorizationUrl creates and remembers a code verifier.
 * HandleCallbackAsync later pulls the code out of the redirect URI and posts it, together with
 * that verifier, to a token endpoint chosen from OAuthConfig. Results come back through the
 * AuthorizationCompleted and AuthorizationFailed events rather than as return values.
 * OAuthTokenStorage saves, checks and clears those tokens under keys built from a provider prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using jalsaTix.Models;
using Microsoft.Maui.Storage;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Describes one provider. Only the four required members must be set. At exchange time,
/// DirectTokenUrl is used when it is non-empty; otherwise BackendTokenUrl is used.
/// </summary>
public sealed record OAuthConfig
{
    /// <summary>
    /// Название провайдера (Yandex, Google, VK и т.д.)
    /// </summary>
    public required string ProviderName { get; init; }

    /// <summary>
    /// URL для начала OAuth-потока (Authorize endpoint)
    /// </summary>
    public required string AuthorizeUrl { get; init; }

    /// <summary>
    /// Client ID приложения
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Redirect URI для callback (app://callback)
    /// </summary>
    public required string RedirectUri { get; init; }

    /// <summary>
    /// Прямой URL для обмена кода на токены (если провайдер поддерживает PKCE).
    /// Если задан - используется вместо BackendTokenUrl.
    /// </summary>
    public string DirectTokenUrl { get; init; } = string.Empty;

    /// <summary>
    /// URL вашего сервера для обмена кода на токены (Production)
    /// </summary>
    public string BackendTokenUrl { get; init; } = string.Empty;

    /// <summary>
    /// URL вашего сервера для обмена кода на токены (Development/Testing)
    /// </summary>
    public string BackendTokenUrlDev { get; init; } = string.Empty;

    /// <summary>
    /// Метод вычисления code challenge: "S256" (SHA256) или "plain"
    /// </summary>
    public string CodeChallengeMethod { get; init; } = "S256";

    /// <summary>
    /// Дополнительные параметры для запроса авторизации
    /// </summary>
    public Dictionary<string, string> AdditionalAuthParams { get; init; } = new();
}

/// <summary>
/// OAuth-поток с PKCE: строит URL авторизации, разбирает callback
/// и обменивает код на токены.
/// </summary>
public sealed class OAuthService : IOAuthWebFlow
{
    private readonly OAuthConfig _config;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Verifier for the flow in progress. BuildAuthorizationUrl sets it and HandleCallbackAsync
    /// reads it. It is cleared after every exchange attempt or by ResetAuthorizationState. One
    /// instance therefore tracks a single flow at a time.
    /// </summary>
    private string _currentCodeVerifier;

    /// <summary>
    /// The outcome is reported only through these events, so handlers must subscribe before
    /// HandleCallbackAsync runs or they miss the result.
    /// </summary>
    public event EventHandler<OAuthTokenResponse> AuthorizationCompleted;
    public event EventHandler<string> AuthorizationFailed;

    /// <summary>
    /// Creates its own HttpClient; the second overload lets a caller supply one instead.
    /// </summary>
    public OAuthService(OAuthConfig config)
        : this(config, new HttpClient())
    {
    }

    public OAuthService(OAuthConfig config, HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(httpClient);

        _config = config;
        _httpClient = httpClient;
    }

    public string ProviderName => _config.ProviderName;

    /// <summary>
    /// Создаёт новый code verifier и возвращает URL для начала авторизации
    /// </summary>
    public string BuildAuthorizationUrl()
    {
        // A fresh verifier on each call replaces the previous one, so only the most recently built
        // URL can complete its exchange with a matching verifier.
        _currentCodeVerifier = PkceHelper.GenerateCodeVerifier();
        var codeChallenge = PkceHelper.GenerateCodeChallenge(_currentCodeVerifier);

        // ClientId, RedirectUri and the challenge are percent-escaped. AuthorizeUrl and
        // CodeChallengeMethod are inserted verbatim.
        var url = $"{_config.AuthorizeUrl}?client_id={Uri.EscapeDataString(_config.ClientId)}&redirect_uri={Uri.EscapeDataString(_config.RedirectUri)}&response_type=code"
            + $"&code_challenge={Uri.EscapeDataString(codeChallenge)}&code_challenge_method={_config.CodeChallengeMethod}";

        // Extra parameters are appended in the dictionary's enumeration order, with each key and
        // value escaped. For example, scope = "openid email" adds &scope=openid%20email.
        foreach (var param in _config.AdditionalAuthParams)
            url = url + "&" + Uri.EscapeDataString(param.Key) + "=" + Uri.EscapeDataString(param.Value);

        return url;
    }

    /// <summary>
    /// Проверяет, что URI является callback этого провайдера
    /// </summary>
    public bool IsCallbackUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;

        return uri.StartsWith(_config.RedirectUri, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Извлекает параметр code из callback URI
    /// </summary>
    public static string ExtractAuthorizationCode(string callbackUri)
    {
        if (string.IsNullOrWhiteSpace(callbackUri))
            return null;

        try
        {
            // A malformed URI throws UriFormatException, which is caught below, so every failure
            // path ends in null.
            var uri = new Uri(callbackUri);
            // Only the query is scanned, not the fragment. Pairs are checked in order, and the
            // first one named code, in any letter case, wins. For example, ?state=a&code=ab%20c
            // returns "ab c".
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // A limit of 2 keeps any '=' inside the value, so code=a=b yields "a=b". A pair
                // with no '=' is skipped.
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && string.Equals(parts[0], "code", StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(parts[1]);
            }
        }
        catch (UriFormatException)
        {
        }

        return null;
    }

    /// <summary>
    /// Обрабатывает callback и запускает обмен кода на токены
    /// </summary>
    public async Task HandleCallbackAsync(string callbackUri, string errorCodeNotFound, string errorFlowNotStarted)
    {
        var code = ExtractAuthorizationCode(callbackUri);
        // The code is checked before the verifier, so a callback without a code reports
        // errorCodeNotFound even when no flow was started. Both messages come from the caller,
        // while exchange errors are built below in English.
        if (string.IsNullOrEmpty(code))
        {
            AuthorizationFailed?.Invoke(this, errorCodeNotFound);
            return;
        }

        // An empty verifier means BuildAuthorizationUrl was not called on this instance, or its
        // verifier was already consumed by an earlier exchange or a reset.
        if (string.IsNullOrEmpty(_currentCodeVerifier))
        {
            AuthorizationFailed?.Invoke(this, errorFlowNotStarted);
            return;
        }

        await ExchangeCodeForTokensAsync(code, _currentCodeVerifier);
    }

    private async Task ExchangeCodeForTokensAsync(string code, string codeVerifier)
    {
        try
        {
            string tokenUrl;
            Dictionary<string, string> form;

            // A direct token endpoint receives the full authorization_code grant, including
            // client_id. Otherwise the backend receives only the code, the verifier and the
            // redirect URI, with no grant_type or client_id.
            if (!string.IsNullOrEmpty(_config.DirectTokenUrl))
            {
                tokenUrl = _config.DirectTokenUrl;
                form = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["redirect_uri"] = _config.RedirectUri,
                    ["client_id"] = _config.ClientId,
                    ["code_verifier"] = codeVerifier
                };
            }
            else
            {
                tokenUrl = _config.BackendTokenUrl;
                form = new Dictionary<string, string>
                {
                    ["code"] = code,
                    ["code_verifier"] = codeVerifier,
                    ["redirect_uri"] = _config.RedirectUri
                };
            }

            // The fields are posted as an application/x-www-form-urlencoded body.
            using var requestContent = new FormUrlEncodedContent(form);
            var response = await _httpClient.PostAsync(tokenUrl, requestContent);

            if (!response.IsSuccessStatusCode)
            {
                await response.Content.ReadAsStringAsync();
                // Only the status code reaches the message, for example "[Google] Token exchange
                // error: BadRequest".
                AuthorizationFailed?.Invoke(this, $"[{_config.ProviderName}] Token exchange error: {response.StatusCode}");
                return;
            }

            var json = await response.Content.ReadAsStringAsync();
            // Field names are mapped through the JsonPropertyName attributes on
            // OAuthTokenResponse. Malformed JSON throws JsonException, which is handled below, and
            // a literal null gives null.
            var tokenResponse = JsonSerializer.Deserialize<OAuthTokenResponse>(json);

            // A response that parses but carries no access_token counts as a failure rather than a
            // completion.
            if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                AuthorizationFailed?.Invoke(this, $"[{_config.ProviderName}] Empty or invalid token response");
                return;
            }

            AuthorizationCompleted?.Invoke(this, tokenResponse);
        }
        catch (HttpRequestException ex)
        {
            AuthorizationFailed?.Invoke(this, $"[{_config.ProviderName}] Network error: {ex.Message}");
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports timeouts as TaskCanceledException, so a timeout gets the same
            // network-error message as a failed request.
            AuthorizationFailed?.Invoke(this, $"[{_config.ProviderName}] Network error: {ex.Message}");
        }
        catch (JsonException)
        {
            AuthorizationFailed?.Invoke(this, $"[{_config.ProviderName}] Failed to parse server response");
        }
        finally
        {
            // Clearing the verifier in finally makes each one single-use. After success, failure
            // or an exception, the next callback reports errorFlowNotStarted until a new URL is
            // built.
            _currentCodeVerifier = null;
        }
    }

    /// <summary>
    /// Сбрасывает состояние незавершённого потока авторизации
    /// </summary>
    public void ResetAuthorizationState()
    {
        _currentCodeVerifier = null;
    }
}

/// <summary>
/// Preserve keeps every member through linking, so System.Text.Json can still set these properties
/// by reflection.
/// </summary>
[Preserve(AllMembers = true)]
public sealed record OAuthTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = string.Empty;

    [JsonPropertyName("token_type")]
    public string TokenType { get; init; } = string.Empty;

    /// <summary>
    /// Lifetime in seconds. It stays 0 when the field is absent, and OAuthTokenStorage then stores
    /// no expiry.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    [JsonPropertyName("id_token")]
    public string? IdToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }
}

/// <summary>
/// Keeps one provider's tokens in SecureStorage under four keys derived from the prefix. For
/// example, prefix "google" gives google_access_token, google_refresh_token, google_id_token and
/// google_token_expires_at. Instances created with the same prefix share the same entries.
/// </summary>
public sealed class OAuthTokenStorage
{
    private readonly string _keyAccessToken;
    private readonly string _keyRefreshToken;
    private readonly string _keyIdToken;
    private readonly string _keyTokenExpiresAt;
    private readonly string _providerName;

    public OAuthTokenStorage(string providerPrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerPrefix);

        _providerName = providerPrefix;
        _keyAccessToken = $"{providerPrefix}_access_token";
        _keyRefreshToken = $"{providerPrefix}_refresh_token";
        _keyIdToken = $"{providerPrefix}_id_token";
        _keyTokenExpiresAt = $"{providerPrefix}_token_expires_at";
    }

    /// <summary>
    /// Сохраняет токены в защищённое хранилище
    /// </summary>
    public async Task SaveTokensAsync(OAuthTokenResponse tokenResponse)
    {
        ArgumentNullException.ThrowIfNull(tokenResponse);

        // The access token is always written. The refresh token, ID token and expiry are written
        // only when present, so a save without them leaves older stored values in place.
        await SecureStorage.Default.SetAsync(_keyAccessToken, tokenResponse.AccessToken);

        if (!string.IsNullOrEmpty(tokenResponse.RefreshToken))
            await SecureStorage.Default.SetAsync(_keyRefreshToken, tokenResponse.RefreshToken);

        if (!string.IsNullOrEmpty(tokenResponse.IdToken))
            await SecureStorage.Default.SetAsync(_keyIdToken, tokenResponse.IdToken);

        if (tokenResponse.ExpiresIn > 0)
        {
            // The expiry is stored as an absolute UTC instant in round-trip "O" format. An
            // ExpiresIn of 3600 saved at time T stores T plus one hour.
            var expiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn);
            await SecureStorage.Default.SetAsync(_keyTokenExpiresAt, expiresAt.ToString("O", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Проверяет наличие сохранённого access token
    /// </summary>
    public async Task<bool> IsAuthenticatedAsync()
    {
        var accessToken = await SecureStorage.Default.GetAsync(_keyAccessToken);
        // Only the presence of the access token is checked, not its expiry; IsTokenExpiredAsync
        // covers expiry.
        return !string.IsNullOrEmpty(accessToken);
    }

    /// <summary>
    /// Получает сохранённые токены
    /// </summary>
    public Task<string?> GetAccessTokenAsync() => SecureStorage.Default.GetAsync(_keyAccessToken);
    public Task<string?> GetRefreshTokenAsync() => SecureStorage.Default.GetAsync(_keyRefreshToken);
    public Task<string?> GetIdTokenAsync() => SecureStorage.Default.GetAsync(_keyIdToken);

    /// <summary>
    /// Проверяет истёк ли срок действия токена и нужен ли refresh
    /// </summary>
    public async Task<bool> IsTokenExpiredAsync()
    {
        var expiresAtStr = await SecureStorage.Default.GetAsync(_keyTokenExpiresAt);
        // A missing expiry counts as expired, so tokens saved with ExpiresIn 0 always report
        // expired.
        if (string.IsNullOrEmpty(expiresAtStr))
            return true;

        // RoundtripKind restores the UTC kind written by the "O" format, so the comparison with
        // UtcNow matches like with like. An unparsable value also counts as expired.
        return !DateTime.TryParse(expiresAtStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiresAt)
            || DateTime.UtcNow >= expiresAt;
    }

    /// <summary>
    /// Удаляет все сохранённые токены (logout)
    /// </summary>
    public void ClearTokens()
    {
        // All four keys are removed, including any refresh and ID tokens left over from earlier
        // saves.
        SecureStorage.Default.Remove(_keyAccessToken);
        SecureStorage.Default.Remove(_keyRefreshToken);
        SecureStorage.Default.Remove(_keyIdToken);
        SecureStorage.Default.Remove(_keyTokenExpiresAt);
    }
}
