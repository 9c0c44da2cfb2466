/*
 * Runs the VK ID authorization-code flow with PKCE and maintains the stored session.
 * BuildAuthorizationUrl creates a code verifier and a state and keeps them in fields.
 * HandleCallbackAsync checks them against the redirect query, exchanges the code through
 * VKIDApiClient, stores device_id and state, and raises AuthorizationCompleted or
 * AuthorizationFailed. Both fields are cleared on every outcome, so one URL serves one callback.
 * The static methods use only what VKIDTokenStorage holds: they refresh tokens, log out, or
 * refresh the profile cache in VKIDUserInfoStorage, and each creates its own short-lived API
 * client.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using jalsaTix.Services.Auth;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Служба аутентификации VK ID (OAuth 2.1 + SDK v2).
/// Открывает браузер, обрабатывает callback customScheme (vk{client_id}) через deep link,
/// обменивает code на токены JWT через VK ID SDK API.
/// </summary>
public sealed class VKIDAuthService : IDisposable
{
    private readonly VKIDAuthConfig _config;
    private readonly VKIDApiClient _apiClient;
    private bool _disposed;
    /// <summary>
    /// Set by BuildAuthorizationUrl and consumed by HandleCallbackAsync. Null means no flow is
    /// pending, and HandleCallbackAsync reports failure in that case.
    /// </summary>
    private string? _codeVerifier;
    /// <summary>
    /// The value sent in the authorize URL. The callback's state must equal it exactly.
    /// </summary>
    private string? _state;

    public event EventHandler<OAuthTokenResponse>? AuthorizationCompleted;
    public event EventHandler<string>? AuthorizationFailed;

    public VKIDAuthService(VKIDAuthConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        _config = config;
        _apiClient = new VKIDApiClient();
    }

    /// <summary>Сформировать URL для открытия в браузере</summary>
    public string BuildAuthorizationUrl()
    {
        // Calling this again replaces the verifier and state, so a callback for a URL built
        // earlier fails the state comparison.
        _codeVerifier = VKIDPkceHelper.GenerateCodeVerifier();
        var codeChallenge = VKIDPkceHelper.ComputeCodeChallenge(_codeVerifier);
        _state = VKIDPkceHelper.GenerateState();

        return BuildAuthorizeUrl(codeChallenge, _state);
    }

    /// <summary>Проверяет, является ли данный URI callback VK ID</summary>
    public bool IsCallbackUri(string uri)
    {
        // The check is a case-insensitive prefix match, so the redirect URI followed by its query
        // string still counts as a callback.
        return !string.IsNullOrWhiteSpace(uri) &&
               uri.StartsWith(_config.RedirectUri, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Сбрасывает состояние авторизации при отмене</summary>
    public void ResetAuthorizationState()
    {
        _codeVerifier = null;
        _state = null;
    }

    /// <summary>
    /// Обработка callback с кодом авторизации.
    /// Обменивает code на токены через VK ID SDK API, сохраняет в SecureStorage.
    /// </summary>
    public async Task HandleCallbackAsync(string callbackUri)
    {
        try
        {
            if (string.IsNullOrEmpty(_codeVerifier) || string.IsNullOrEmpty(_state))
            {
                AuthorizationFailed?.Invoke(this, $"VKID: Авторизация не была запущена");
                return;
            }

            // A malformed URI makes the Uri constructor throw. The catch below reports that as
            // AuthorizationFailed, and the finally block still clears the pending state.
            var uri = new Uri(callbackUri);
            var query = HttpUtility.ParseQueryString(uri.Query);

            var code = query["code"];
            var state = query["state"];
            var deviceId = query["device_id"];

            if (string.IsNullOrEmpty(code))
            {
                // The failure text is error_description if present, otherwise error, otherwise a
                // fixed message. For example, a query with only error=access_denied yields "[VKID]
                // access_denied".
                var error = query["error"];
                var errorDescription = query["error_description"] ?? error ?? "Не получен код авторизации";
                AuthorizationFailed?.Invoke(this, $"[VKID] {errorDescription}");
                return;
            }

            // Ordinal comparison. A missing state parameter gives null, which never equals the
            // non-empty stored state, so it is rejected.
            if (state != _state)
            {
                AuthorizationFailed?.Invoke(this, $"VKID: Ответ скомпрометирован (state не совпадает)");
                return;
            }

            // Обмениваем code на токены через VK ID SDK API
            var tokenResult = await _apiClient.ExchangeCodeForTokensAsync(
                code: code,
                codeVerifier: _codeVerifier,
                redirectUri: _config.RedirectUri,
                clientId: _config.ClientId,
                deviceId: deviceId ?? string.Empty,
                state: _state).ConfigureAwait(false);

            // Both a null result and a result whose Error field is set are treated as failure. For
            // the message, ErrorDescription is preferred over Error.
            if (tokenResult == null || !string.IsNullOrEmpty(tokenResult.Error))
            {
                var errorMessage = tokenResult?.ErrorDescription ?? tokenResult?.Error ?? "Неизвестная ошибка обмена кода";
                AuthorizationFailed?.Invoke(this, $"[VKID] {errorMessage}");
                return;
            }

            // Сохраняем device_id для последующих refresh-запросов
            if (!string.IsNullOrEmpty(deviceId))
            {
                // Only stored when the redirect carried a device_id. RefreshStoredTokensAsync
                // later asks the user to log in again if the device_id is missing.
                await VKIDTokenStorage.SaveDeviceIdAsync(deviceId).ConfigureAwait(false);
            }

            // Сохраняем state для последующих refresh-запросов
            if (!string.IsNullOrEmpty(_state))
            {
                // The state stored here is the one RefreshStoredTokensAsync sends with the refresh
                // request and then compares against the response.
                await VKIDTokenStorage.SaveStateAsync(_state).ConfigureAwait(false);
            }

            // Only the event is raised here. Whoever handles AuthorizationCompleted receives the
            // converted token response.
            var oauthResponse = tokenResult.ToOAuthTokenResponse();
            AuthorizationCompleted?.Invoke(this, oauthResponse);
        }
        catch (Exception ex)
        {
            AuthorizationFailed?.Invoke(this, $"[VKID] {ex.Message}");
        }
        finally
        {
            // Runs after any event handlers have returned, including on exceptions. A retry
            // therefore needs a new BuildAuthorizationUrl call.
            _codeVerifier = null;
            _state = null;
        }
    }

    /// <summary>Возобновление сессии: обновляет токены через refresh_token VK ID API.</summary>
    public static async Task<RefreshStatus> RefreshStoredTokensAsync(CancellationToken cancellationToken = default)
    {
        // Returns Success when new tokens are saved, ReloginRequired when local session data was
        // wiped, and Failed for errors that may pass, which leave the stored tokens in place.
        try
        {
            var refreshToken = await VKIDTokenStorage.GetRefreshTokenAsync().ConfigureAwait(false);
            var deviceId = await VKIDTokenStorage.GetDeviceIdAsync().ConfigureAwait(false);
            var state = await VKIDTokenStorage.GetStateAsync().ConfigureAwait(false);

            // All three stored values are required. If any is missing, tokens and the profile
            // cache are wiped before returning ReloginRequired.
            if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(state))
            {
                System.Diagnostics.Trace.WriteLine("[VKIDAuth] Refresh failed: missing refresh_token, device_id or state");
                VKIDTokenStorage.ClearTokens();
                VKIDUserInfoStorage.ClearCachedUserInfo();
                return RefreshStatus.ReloginRequired;
            }

            var config = new VKIDAuthConfig();

            using (var apiClient = new VKIDApiClient())
            {
                // Requests the same scope string that BuildAuthorizeUrl sends.
                var tokenResult = await apiClient.RefreshTokensAsync(refreshToken, config.ClientId, deviceId, state, "vkid.personal_info email", cancellationToken).ConfigureAwait(false);

                if (tokenResult == null || !string.IsNullOrEmpty(tokenResult.Error))
                {
                    // A null result is reported as "unknown". That value matches neither
                    // revocation code, so it ends as Failed rather than a logout.
                    var error = tokenResult?.Error ?? "unknown";
                    System.Diagnostics.Trace.WriteLine($"[VKIDAuth] Refresh token failed: {error}");

                    // invalid_token / access_denied — токен отозван. Только в этом случае разлогиниваем.
                    if (error == "invalid_token" || error == "access_denied")
                    {
                        VKIDTokenStorage.ClearTokens();
                        VKIDUserInfoStorage.ClearCachedUserInfo();
                        return RefreshStatus.ReloginRequired;
                    }

                    // network_error, timeout и т.п. — не разлогиниваем, повторим позже.
                    return RefreshStatus.Failed;
                }

                // Проверяем, что state в ответе совпадает с сохранённым state (защита от перехвата ответа)
                if (tokenResult.State != state)
                {
                    // A response whose state differs from the stored one is handled like a revoked
                    // session. Nothing from it is saved.
                    System.Diagnostics.Trace.WriteLine("[VKIDAuth] Refresh token: state mismatch, response is compromised");
                    VKIDTokenStorage.ClearTokens();
                    VKIDUserInfoStorage.ClearCachedUserInfo();
                    return RefreshStatus.ReloginRequired;
                }

                // Tokens are saved first because TryUpdateCachedUserDataAsync reads the access
                // token from storage. Its bool result is not checked, so a failed profile update
                // still returns Success.
                await VKIDTokenStorage.SaveTokensAsync(tokenResult.ToOAuthTokenResponse()).ConfigureAwait(false);
                await TryUpdateCachedUserDataAsync(cancellationToken).ConfigureAwait(false);
                System.Diagnostics.Trace.WriteLine("[VKIDAuth] Token refresh success");
                return RefreshStatus.Success;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being turned into Failed by the
            // general catch.
            throw;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[VKIDAuth] Refresh token error: {ex.Message}");
            return RefreshStatus.Failed;
        }
    }

    /// <summary>Выход: POST /oauth2/logout + очистка локальных токенов.</summary>
    public static async Task<bool> LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Local tokens and the profile cache are cleared on every non-cancelled path. The method
        // returns true when there was no token or the server call completed, and false when an
        // exception occurred.
        try
        {
            var accessToken = await VKIDTokenStorage.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(accessToken))
            {
                VKIDTokenStorage.ClearTokens();
                VKIDUserInfoStorage.ClearCachedUserInfo();
                return true;
            }

            var config = new VKIDAuthConfig();

            using (var apiClient = new VKIDApiClient())
            {
                await apiClient.LogoutAsync(accessToken, config.ClientId, cancellationToken).ConfigureAwait(false);
                VKIDTokenStorage.ClearTokens();
                VKIDUserInfoStorage.ClearCachedUserInfo();
                return true;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            VKIDTokenStorage.ClearTokens();
            VKIDUserInfoStorage.ClearCachedUserInfo();
            return false;
        }
    }

    /// <summary>
    /// Обновляет локальный кэш профиля VK ID: фото, имя и email.
    /// Использует user endpoint SDK и кэширует ответ.
    /// </summary>
    public static async Task<bool> TryUpdateCachedUserDataAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a stored access token, no request is made and the method returns false.
            var accessToken = await VKIDTokenStorage.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }

            var config = new VKIDAuthConfig();

            using (var apiClient = new VKIDApiClient())
            {
                var userInfo = await apiClient.GetUserInfoAsync(accessToken, config.ClientId, cancellationToken).ConfigureAwait(false);
                if (userInfo is null)
                {
                    return false;
                }

                VKIDUserInfoStorage.CachePhotoUrl(userInfo.Avatar);

                // For example, LastName "Zw" gives "Z.", and FirstName "Xy" then gives "Xy Z.".
                // With a blank last name, "Xy " is trimmed to "Xy".
                var lastNameAbbrev = !string.IsNullOrWhiteSpace(userInfo.LastName)
                    ? $"{userInfo.LastName[0]}."
                    : string.Empty;

                // A blank first name falls back to Email, then Phone, then UserId. If all are
                // null, CacheName receives null and removes the stored name.
                var displayName = string.IsNullOrWhiteSpace(userInfo.FirstName)
                    ? userInfo.Email ?? userInfo.Phone ?? userInfo.UserId
                    : $"{userInfo.FirstName} {lastNameAbbrev}".Trim();

                VKIDUserInfoStorage.CacheName(displayName);
                // A null or blank email removes any previously cached email rather than keeping
                // it.
                VKIDUserInfoStorage.CacheEmail(userInfo.Email);

                return true;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private string BuildAuthorizeUrl(string codeChallenge, string state)
    {
        var builder = new UriBuilder(ApiBaseUrl.Rebase("https://id.vk.ru/authorize"));
        // ParseQueryString on an empty string gives a writable collection whose ToString
        // URL-encodes each value. The redirect URI is encoded this way.
        var query = HttpUtility.ParseQueryString(string.Empty);

        query["response_type"] = "code";
        query["client_id"] = _config.ClientId.ToString();
        query["redirect_uri"] = _config.RedirectUri;
        query["state"] = state;
        query["code_challenge"] = codeChallenge;
        // S256 matches ComputeCodeChallenge, which hashes the verifier with SHA-256 and
        // base64url-encodes the result.
        query["code_challenge_method"] = "S256";
        query["scope"] = "vkid.personal_info email";
        query["lang_id"] = "0";

        builder.Query = query.ToString();
        return builder.ToString();
    }

    /// <summary>
    /// A repeated call does nothing, because _disposed guards the client disposal.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _apiClient.Dispose();
            _disposed = true;
        }
    }

}
