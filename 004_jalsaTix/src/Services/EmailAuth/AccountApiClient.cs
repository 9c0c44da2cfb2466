using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using jalsaTix.ItemDataLib.Account;

namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Client of the jalsaTix account API (e-mail sign-in, session, login methods, re-authentication,
/// merges, link offers). Bodies are JSON both ways. Calls marked (auth) carry the credentials
/// callback's token as <c>Authorization: Bearer</c> with its scheme in <c>X-Auth-Provider</c>;
/// (reauth) calls may add <c>X-Reauth-Token</c>.
/// <code>
/// GET    /api/auth/availability                                   -> EmailAuthAvailabilityDto
/// POST   /api/auth/login                {email,password,client}   -> EmailAuthResultDto
/// POST   /api/auth/register             {email,password,consent,client} -> VerificationCodeSentDto
/// POST   /api/auth/register/confirm     {email,code,client}       -> EmailAuthResultDto
/// POST   /api/auth/register/resend      {email,client}            -> VerificationCodeSentDto
/// POST   /api/auth/password-reset       {email,client}            -> VerificationCodeSentDto
/// POST   /api/auth/password-reset/confirm {email,code,newPassword,client} -> EmailAuthResultDto
/// POST   /api/auth/refresh              {refreshToken}            -> SessionTokensDto
/// POST   /api/auth/logout               {refreshToken}            -> LogoutResponseDto
/// POST   /api/auth/logout-all           (auth)                    -> LogoutResponseDto
/// POST   /api/auth/password/change      (auth) {currentPassword,newPassword,signOutOtherSessions} -> ChangePasswordResponseDto
/// GET    /api/auth/login-methods        (auth)                    -> LoginMethodsDto
/// DELETE /api/auth/login-methods/{kind} (auth, reauth)            -> UnlinkLoginMethodResponseDto
/// POST   /api/auth/login-methods/email  (auth) {email,password}   -> AddEmailStartResponseDto
/// POST   /api/auth/login-methods/email/confirm (auth) {flowId,code,password} -> LinkResultDto
/// POST   /api/auth/login-methods/vkid   (auth) {vkAccessToken,source} -> LinkResultDto
/// POST   /api/auth/reauth               (auth) {method,password,code,vkAccessToken} -> ReauthResponseDto
/// POST   /api/auth/reauth/code          (auth)                    -> VerificationCodeSentDto
/// GET    /api/auth/merges/{flowId}      (auth)                    -> MergeSummaryDto
/// POST   /api/auth/merges/{flowId}/confirm (auth, reauth)         -> MergeResultDto
/// POST   /api/auth/merges/{flowId}/cancel  (auth)                 -> MergeCancelResponseDto
/// POST   /api/auth/link-offers/{offerId}/code            (auth) {vkAccessToken}          -> VerificationCodeSentDto
/// POST   /api/auth/link-offers/{offerId}/verify-code     (auth) {code,vkAccessToken}     -> LinkResultDto
/// POST   /api/auth/link-offers/{offerId}/verify-password (auth) {password,vkAccessToken} -> LinkResultDto
/// POST   /api/auth/link-offers/{offerId}/dismiss         (auth) {vkAccessToken}          -> DismissLinkOfferResponseDto
/// POST   /api/auth/link-suggestion/dismiss (auth)                 -> DismissLinkSuggestionResponseDto
/// </code>
/// A failure answers with <c>{code, message, retryAfterSeconds?, attemptsLeft?, violations?,
/// reason?, kind?, methods?}</c>; 401 codes are access_token_expired (the call is retried once
/// after a forced refresh), session_expired, session_revoked, invalid_token, identity_unlinked.
/// </summary>
public sealed class AccountApiClient
{
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly Func<CancellationToken, Task<(string Scheme, string Secret)?>> _credentials;

    public AccountApiClient(
        HttpClient httpClient,
        string baseUrl,
        Func<CancellationToken, Task<(string Scheme, string Secret)?>> credentials)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrEmpty(baseUrl);
        ArgumentNullException.ThrowIfNull(credentials);
        _httpClient = httpClient;
        _baseUrl = baseUrl.TrimEnd('/');
        _credentials = credentials;
    }

    /// <summary>
    /// Renews the access token after an access_token_expired answer; true when a new one is
    /// stored. Set by <see cref="SessionRefresher"/>.
    /// </summary>
    internal Func<CancellationToken, Task<bool>>? AccessTokenExpired { get; set; }

    public Task<ApiResult<EmailAuthAvailabilityDto>> GetAvailabilityAsync(CancellationToken ct = default)
        => SendAsync<EmailAuthAvailabilityDto>(HttpMethod.Get, "/api/auth/availability", null, false, null, ct);

    public Task<ApiResult<EmailAuthResultDto>> LoginAsync(string email, string password, string client, CancellationToken ct = default)
        => SendAsync<EmailAuthResultDto>(HttpMethod.Post, "/api/auth/login", new { email, password, client }, false, null, ct);

    public Task<ApiResult<VerificationCodeSentDto>> RegisterAsync(string email, string password, bool consent, string client, CancellationToken ct = default)
        => SendAsync<VerificationCodeSentDto>(HttpMethod.Post, "/api/auth/register", new { email, password, consent, client }, false, null, ct);

    public Task<ApiResult<EmailAuthResultDto>> ConfirmRegistrationAsync(string email, string code, string client, CancellationToken ct = default)
        => SendAsync<EmailAuthResultDto>(HttpMethod.Post, "/api/auth/register/confirm", new { email, code, client }, false, null, ct);

    public Task<ApiResult<VerificationCodeSentDto>> ResendRegistrationCodeAsync(string email, string client, CancellationToken ct = default)
        => SendAsync<VerificationCodeSentDto>(HttpMethod.Post, "/api/auth/register/resend", new { email, client }, false, null, ct);

    public Task<ApiResult<VerificationCodeSentDto>> RequestPasswordResetAsync(string email, string client, CancellationToken ct = default)
        => SendAsync<VerificationCodeSentDto>(HttpMethod.Post, "/api/auth/password-reset", new { email, client }, false, null, ct);

    public Task<ApiResult<EmailAuthResultDto>> ConfirmPasswordResetAsync(string email, string code, string newPassword, string client, CancellationToken ct = default)
        => SendAsync<EmailAuthResultDto>(HttpMethod.Post, "/api/auth/password-reset/confirm", new { email, code, newPassword, client }, false, null, ct);

    /// <summary>
    /// Sent without credentials: the refresh token is the credential, and the credentials
    /// callback itself may be waiting on this refresh.
    /// </summary>
    public Task<ApiResult<SessionTokensDto>> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => SendAsync<SessionTokensDto>(HttpMethod.Post, "/api/auth/refresh", new { refreshToken }, false, null, ct);

    public Task<ApiResult<LogoutResponseDto>> LogoutAsync(string? refreshToken, CancellationToken ct = default)
        => SendAsync<LogoutResponseDto>(HttpMethod.Post, "/api/auth/logout", new { refreshToken }, false, null, ct);

    public Task<ApiResult<LogoutResponseDto>> LogoutAllAsync(CancellationToken ct = default)
        => SendAsync<LogoutResponseDto>(HttpMethod.Post, "/api/auth/logout-all", null, true, null, ct);

    public Task<ApiResult<ChangePasswordResponseDto>> ChangePasswordAsync(string currentPassword, string newPassword, bool signOutOtherSessions, CancellationToken ct = default)
        => SendAsync<ChangePasswordResponseDto>(HttpMethod.Post, "/api/auth/password/change", new { currentPassword, newPassword, signOutOtherSessions }, true, null, ct);

    public Task<ApiResult<LoginMethodsDto>> GetLoginMethodsAsync(CancellationToken ct = default)
        => SendAsync<LoginMethodsDto>(HttpMethod.Get, "/api/auth/login-methods", null, true, null, ct);

    public Task<ApiResult<UnlinkLoginMethodResponseDto>> UnlinkAsync(string kind, string? reauthToken = null, CancellationToken ct = default)
        => SendAsync<UnlinkLoginMethodResponseDto>(HttpMethod.Delete, "/api/auth/login-methods/" + Uri.EscapeDataString(kind), null, true, reauthToken, ct);

    public Task<ApiResult<AddEmailStartResponseDto>> StartAddEmailAsync(string email, string password, CancellationToken ct = default)
        => SendAsync<AddEmailStartResponseDto>(HttpMethod.Post, "/api/auth/login-methods/email", new { email, password }, true, null, ct);

    public Task<ApiResult<LinkResultDto>> ConfirmAddEmailAsync(Guid flowId, string code, string password, CancellationToken ct = default)
        => SendAsync<LinkResultDto>(HttpMethod.Post, "/api/auth/login-methods/email/confirm", new { flowId, code, password }, true, null, ct);

    public Task<ApiResult<LinkResultDto>> AddVkidAsync(string vkAccessToken, string source, CancellationToken ct = default)
        => SendAsync<LinkResultDto>(HttpMethod.Post, "/api/auth/login-methods/vkid", new { vkAccessToken, source }, true, null, ct);

    /// <summary>
    /// method is "password", "email_code" or "vkid"; only the matching proof is filled.
    /// </summary>
    public Task<ApiResult<ReauthResponseDto>> ReauthAsync(string method, string? password, string? code, string? vkAccessToken, CancellationToken ct = default)
        => SendAsync<ReauthResponseDto>(HttpMethod.Post, "/api/auth/reauth", new { method, password, code, vkAccessToken }, true, null, ct);

    public Task<ApiResult<VerificationCodeSentDto>> SendReauthCodeAsync(CancellationToken ct = default)
        => SendAsync<VerificationCodeSentDto>(HttpMethod.Post, "/api/auth/reauth/code", null, true, null, ct);

    public Task<ApiResult<MergeSummaryDto>> GetMergeAsync(Guid flowId, CancellationToken ct = default)
        => SendAsync<MergeSummaryDto>(HttpMethod.Get, $"/api/auth/merges/{flowId}", null, true, null, ct);

    public Task<ApiResult<MergeResultDto>> ConfirmMergeAsync(Guid flowId, string? reauthToken = null, CancellationToken ct = default)
        => SendAsync<MergeResultDto>(HttpMethod.Post, $"/api/auth/merges/{flowId}/confirm", null, true, reauthToken, ct);

    public Task<ApiResult<MergeCancelResponseDto>> CancelMergeAsync(Guid flowId, CancellationToken ct = default)
        => SendAsync<MergeCancelResponseDto>(HttpMethod.Post, $"/api/auth/merges/{flowId}/cancel", null, true, null, ct);

    public Task<ApiResult<VerificationCodeSentDto>> SendLinkOfferCodeAsync(Guid offerId, string vkAccessToken, CancellationToken ct = default)
        => SendAsync<VerificationCodeSentDto>(HttpMethod.Post, $"/api/auth/link-offers/{offerId}/code", new { vkAccessToken }, true, null, ct);

    public Task<ApiResult<LinkResultDto>> VerifyLinkOfferCodeAsync(Guid offerId, string code, string vkAccessToken, CancellationToken ct = default)
        => SendAsync<LinkResultDto>(HttpMethod.Post, $"/api/auth/link-offers/{offerId}/verify-code", new { code, vkAccessToken }, true, null, ct);

    public Task<ApiResult<LinkResultDto>> VerifyLinkOfferPasswordAsync(Guid offerId, string password, string vkAccessToken, CancellationToken ct = default)
        => SendAsync<LinkResultDto>(HttpMethod.Post, $"/api/auth/link-offers/{offerId}/verify-password", new { password, vkAccessToken }, true, null, ct);

    public Task<ApiResult<DismissLinkOfferResponseDto>> DismissLinkOfferAsync(Guid offerId, string vkAccessToken, CancellationToken ct = default)
        => SendAsync<DismissLinkOfferResponseDto>(HttpMethod.Post, $"/api/auth/link-offers/{offerId}/dismiss", new { vkAccessToken }, true, null, ct);

    public Task<ApiResult<DismissLinkSuggestionResponseDto>> DismissLinkSuggestionAsync(CancellationToken ct = default)
        => SendAsync<DismissLinkSuggestionResponseDto>(HttpMethod.Post, "/api/auth/link-suggestion/dismiss", null, true, null, ct);

    private async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        bool authenticated,
        string? reauthToken,
        CancellationToken ct) where T : class
    {
        var result = await SendOnceAsync<T>(method, path, body, authenticated, reauthToken, ct).ConfigureAwait(false);

        // One forced refresh and one retry; a second access_token_expired is returned as is.
        if (authenticated
            && result.Error is { HttpStatus: 401, Code: "access_token_expired" }
            && AccessTokenExpired is { } renew
            && await renew(ct).ConfigureAwait(false))
        {
            result = await SendOnceAsync<T>(method, path, body, authenticated, reauthToken, ct).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<ApiResult<T>> SendOnceAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        bool authenticated,
        string? reauthToken,
        CancellationToken ct) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(method, _baseUrl + path);
            if (body is not null)
                request.Content = JsonContent.Create(body, options: s_json);

            // Without credentials the request still goes out; the server answers 401.
            if (authenticated && await _credentials(ct).ConfigureAwait(false) is { } credentials)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Secret);
                request.Headers.Add("X-Auth-Provider", credentials.Scheme);
            }

            if (!string.IsNullOrEmpty(reauthToken))
                request.Headers.Add("X-Reauth-Token", reauthToken);

            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Failure(ParseError(status, response.Headers.RetryAfter?.Delta, json));

            T? value = null;
            try
            {
                value = JsonSerializer.Deserialize<T>(json, s_json);
            }
            catch (JsonException)
            {
            }

            // A success whose body is not the expected JSON is a failure without a known code.
            return value is null
                ? ApiResult<T>.Failure(new AuthApiError(status, "invalid_response", string.Empty))
                : ApiResult<T>.Success(value);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation is rethrown; a timeout below counts as no answer.
            throw;
        }
        catch (TaskCanceledException)
        {
            return ApiResult<T>.NetworkError();
        }
        catch (HttpRequestException)
        {
            return ApiResult<T>.NetworkError();
        }
    }

    /// <summary>
    /// A body without a code (not JSON, or another shape) becomes code http_{status} with no
    /// message, which the app shows as the service being unavailable.
    /// </summary>
    private static AuthApiError ParseError(int status, TimeSpan? retryAfterHeader, string json)
    {
        int? retryAfter = retryAfterHeader is { } delta ? (int)delta.TotalSeconds : null;
        ErrorBody? error = null;
        try
        {
            error = JsonSerializer.Deserialize<ErrorBody>(json, s_json);
        }
        catch (JsonException)
        {
        }

        if (error is null || string.IsNullOrEmpty(error.Code))
            return new AuthApiError(status, "http_" + status, string.Empty, retryAfter);

        return new AuthApiError(
            status,
            error.Code,
            error.Message ?? string.Empty,
            error.RetryAfterSeconds ?? retryAfter,
            error.AttemptsLeft,
            error.Violations,
            error.Reason,
            error.Kind,
            error.Methods);
    }

    private sealed class ErrorBody
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public int? RetryAfterSeconds { get; set; }
        public int? AttemptsLeft { get; set; }
        public List<string>? Violations { get; set; }
        public string? Reason { get; set; }
        public string? Kind { get; set; }
        public List<string>? Methods { get; set; }
    }
}
