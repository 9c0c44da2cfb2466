/*
 * Syncs the app's subscription with a backend server and handles the server-side login and logout
 * calls. Each request first runs ResolveAuthInfoAsync, which picks one signed-in provider under a
 * static lock; CreateRequest then adds a bearer token and provider headers. When a 401 comes back
 * for a "jalsatix" session, the body is parsed for an error code: "access_token_expired" triggers
 * one session refresh and a single retry, and the session-ending codes are handed to
 * session-ending handling. A successful sync passes through ProcessSyncResponseAsync and
 * ApplyServerSubscriptionAsync, which write the server's subscription into the shared
 * Subscriptions singleton and into secure storage. RegisterAutoSync hooks a static event so that
 * one sync runs after the next subscription update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.ItemDataLib.Subscriptions;
using jalsaTix.Models;
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.TBankAuth;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Subscriptions;

namespace jalsaTix.Services.SubscriptionSync;

/// <summary>
/// Each instance owns one HttpClient and its own sync semaphore. The auth lock and the auto-sync
/// flag are static, so every instance shares them, including the short-lived instances that
/// OnSubscriptionUpdated creates.
/// </summary>
public sealed class SubscriptionSyncService
{
    /// <summary>
    /// CreateRequest appends these paths directly to BaseUrl by string concatenation, so each one
    /// begins with a slash.
    /// </summary>
    private const string SubscriptionEndpoint = "/api/subscription";
    private const string LoginEndpoint = "/api/login";
    private const string SyncEndpoint = "/api/subscription/sync";
    private const string LogoutEndpoint = "/api/logout";
    /// <summary>
    /// Static guard that lets RegisterAutoSync attach OnSubscriptionUpdated at most once, however
    /// many times it is called.
    /// </summary>
    private static bool _autoSyncRegistered = false;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read again for every request rather than cached, so each send uses whatever ApiBaseUrl.Value
    /// returns at that moment.
    /// </summary>
    private static string BaseUrl => ApiBaseUrl.Value;
    /// <summary>
    /// Creates a private client with a 30-second timeout. When the timeout elapses, SendAsync
    /// throws TaskCanceledException, which the methods below catch and report as a timeout.
    /// </summary>
    public SubscriptionSyncService() : this(new HttpClient {Timeout = TimeSpan.FromSeconds(30) }) { }

    /// <summary>
    /// The given client is used as it is, so its own timeout and settings apply instead of the 30
    /// seconds above. A null client is rejected at once.
    /// </summary>
    public SubscriptionSyncService(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    /// <summary>
    /// Lists subscriptions from /api/subscriptions. Auth headers are sent when a provider is signed
    /// in; otherwise the request goes out anonymously, so the call also works with no signed-in
    /// provider. Every failure gives null: a non-success status, a network error, a timeout or any
    /// other exception. Callers therefore cannot tell causes apart. An empty JSON array gives an
    /// empty list, not null.
    /// </summary>
    public async Task<List<TALVETECSubscriptionDto>?> GetAvailableSubscriptionsAsync()
    {
        try
        {
            var authInfo = await ResolveAuthInfoAsync();
            // Called without bLogin, so a still-valid VK ID token is not refreshed here;
            // refreshing that token is reserved for LoginAsync.
            using var request = authInfo != null
                ? CreateRequest(HttpMethod.Get, authInfo.Value, "/api/subscriptions")
                : new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/subscriptions");
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                Trace.WriteLine($"[TBankPayment] GetAvailableSubscriptionsAsync failed {(int)response.StatusCode}");
                return null;
            }
            // A body holding a literal JSON null also deserializes to null. A malformed body lands
            // in the general catch and returns null as well.
            return await response.Content.ReadFromJsonAsync<List<TALVETECSubscriptionDto>>();
        }
        catch (HttpRequestException ex) { Trace.WriteLine("[TBankPayment] GetAvailableSubscriptionsAsync network error: " + ex.Message); return null; }
        catch (TaskCanceledException) { Trace.WriteLine("[TBankPayment] GetAvailableSubscriptionsAsync request timed out"); return null; }
        catch (Exception ex) { Trace.WriteLine("[TBankPayment] GetAvailableSubscriptionsAsync error: " + ex.Message); return null; }
    }

    /// <summary>
    /// Gets the promotional subscription.
    /// Returns null if the server does not return one.
    /// </summary>
    public async Task<TALVETECSubscriptionDto?> GetPromoSubscriptionAsync()
    {
        try
        {
            var authInfo = await ResolveAuthInfoAsync();
            // Makes the same choice as the list call: an authenticated request when a provider
            // resolves, an anonymous one otherwise.
            using var request = authInfo != null
                ? CreateRequest(HttpMethod.Get, authInfo.Value, "/api/subscriptions/promo")
                : new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/subscriptions/promo");
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                Trace.WriteLine($"[TBankPayment] GetPromoSubscriptionAsync failed {(int)response.StatusCode}");
                return null;
            }
            return await response.Content.ReadFromJsonAsync<TALVETECSubscriptionDto>();
        }
        catch (HttpRequestException ex) { Trace.WriteLine("[TBankPayment] GetPromoSubscriptionAsync network error: " + ex.Message); return null; }
        catch (TaskCanceledException) { Trace.WriteLine("[TBankPayment] GetPromoSubscriptionAsync request timed out"); return null; }
        catch (Exception ex) { Trace.WriteLine("[TBankPayment] GetPromoSubscriptionAsync error: " + ex.Message); return null; }
    }

    /// <summary>
    /// Resolves auth with bLogin set, which forces a VK ID refresh even for an unexpired token,
    /// then delegates to SendLoginRequestAsync. The interactive flag enables link-offer handling,
    /// when linking is also enabled, and analytics funnel steps. declinedLinkOfferId is forwarded
    /// unchanged to the server.
    /// </summary>
    public async Task<LoginResult> LoginAsync(
        bool interactive = false,
        Guid? declinedLinkOfferId = null)
    {
        AuthInfo? authInfo = await ResolveAuthInfoAsync(true);

        // The server path also returns Failed for generic errors, so callers cannot tell "no
        // provider" apart from a rejected login.
        if (authInfo == null)
        {
            Trace.WriteLine("[SubscriptionSync] No authenticated provider found, skipping login");
            return new LoginResult(LoginStatus.Failed);
        }

        return await SendLoginRequestAsync(authInfo.Value, interactive, declinedLinkOfferId);
    }

    /// <summary>
    /// Posts app, device and installation identity to /api/login and maps the reply to a
    /// LoginStatus. isRetry limits token refresh to one level of recursion: the retried call passes
    /// isRetry true, so a second "access_token_expired" falls through to Failed instead of
    /// refreshing again.
    /// </summary>
    private async Task<LoginResult> SendLoginRequestAsync(
        AuthInfo authInfo,
        bool interactive,
        Guid? declinedLinkOfferId,
        bool isRetry = false)
    {
        try
        {
            using var request = CreateRequest(HttpMethod.Post, authInfo, LoginEndpoint);
            // Linking is requested only when the caller asked for an interactive login and the
            // feature is enabled. This single flag decides both the Interactive field that is sent
            // and whether a link offer in the reply is honored.
            var linkingEnabled = await EmailAuthAvailability.IsLinkingEnabledAsync();
            var linkingRequest = interactive && linkingEnabled;
            // Interactive is sent as true or null, never false.
            request.Content = JsonContent.Create(new LoginRequest
            {
                Email = authInfo.Email,
                InstallationKey = await InstallationKeyProvider.GetAsync(),
                AppId = AppInfo.Current.PackageName,
                AppVersion = AppInfo.Current.VersionString,
                Platform = DeviceInfo.Current.Platform.ToString(),
                DeviceName = GetDeviceName(),
                Interactive = linkingRequest ? true : null,
                DeclinedLinkOfferId = declinedLinkOfferId
            });

            using var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                // A JSON null body deserializes to null here and is treated as a failed login.
                var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>();
                if (loginResponse == null)
                {
                    Trace.WriteLine("[SubscriptionSync] Login failed: empty response body");
                    return new LoginResult(LoginStatus.Failed);
                }

                // A link offer returned for a request that did not ask for linking is dropped, so
                // LoginResult only carries an offer the client asked for.
                var linkOffer = linkingRequest ? loginResponse.LinkOffer : null;
                // Status "link_offer" (any casing) stops here only when linking was requested.
                // Example: with interactive false and status "link_offer", the reply continues as
                // NewUser or ExistingUser according to IsNewUser, with a null offer.
                if (string.Equals(loginResponse.Status, "link_offer", StringComparison.OrdinalIgnoreCase)
                    && linkingRequest)
                {
                    Trace.WriteLine("[SubscriptionSync] Login returned link_offer");
                    TrackInteractiveLogin(interactive, authInfo.Provider, "link_offer");
                    return new LoginResult(LoginStatus.LinkOfferPending, linkOffer);
                }

                var status = loginResponse.IsNewUser ? LoginStatus.NewUser : LoginStatus.ExistingUser;
                Trace.WriteLine(
                    $"[SubscriptionSync] Login successful for provider {authInfo.Provider}, status={status}");

                // The analytics user id is set only when the server returned one.
                if (loginResponse.UserId is Guid userId)
                {
                    AnalyticsService.SetUserId(loginResponse.UserId);
                }

                TrackInteractiveLogin(
                    interactive,
                    authInfo.Provider,
                    loginResponse.IsNewUser ? "new_user" : "existing_user");

                // On this path the offer can still be non-null: that happens when linking was
                // requested but the status was something other than "link_offer".
                return new LoginResult(status, linkOffer);
            }

            // Only 401 bodies are inspected for an error code; every other failing status goes
            // straight to the generic Failed at the end.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var body = await response.Content.ReadAsStringAsync();
                string? errorCode = null;

                try
                {
                    // The code is read from "code" or, failing that, from "error". Parse throws
                    // for a non-JSON body, TryGetProperty for a non-object root and GetString for
                    // a non-string value. The catch swallows all three, leaving errorCode null.
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("code", out var codeProp)
                        || doc.RootElement.TryGetProperty("error", out codeProp))
                    {
                        errorCode = codeProp.GetString();
                    }
                }
                catch
                {
                    // Response body is not JSON; classify by HTTP status below.
                }

                Trace.WriteLine($"[SubscriptionSync] Login returned 401 Unauthorized: {errorCode}");

                // identity_unlinked is checked for every provider; the remaining codes only apply
                // to jalsatix sessions.
                if (string.Equals(errorCode, "identity_unlinked", StringComparison.OrdinalIgnoreCase))
                {
                    return new LoginResult(LoginStatus.IdentityUnlinked);
                }

                // For providers other than "jalsatix", any 401 except "identity_unlinked" ends up
                // as Failed below.
                if (authInfo.Provider == "jalsatix")
                {
                    if (string.Equals(errorCode, "access_token_expired", StringComparison.OrdinalIgnoreCase)
                        && !isRetry)
                    {
                        // The refreshed session token replaces the old one, and the login is
                        // retried once. The retry carries only the bearer token, with no Email or
                        // IdToken, just like the original "jalsatix" AuthInfo.
                        var refreshResult = await TalvetecSession.RefreshAsync();
                        if (refreshResult.IsValid)
                        {
                            var retryAuthInfo = new AuthInfo("jalsatix", refreshResult.AccessToken!);
                            return await SendLoginRequestAsync(
                                retryAuthInfo,
                                interactive,
                                declinedLinkOfferId,
                                isRetry: true);
                        }

                        // A network failure during refresh becomes NetworkError, and any other
                        // failed refresh becomes SessionEnded. Unlike the branch below, the stored
                        // session is not cleared here.
                        return refreshResult.Status == SessionAccessStatus.NetworkError
                            ? new LoginResult(LoginStatus.NetworkError)
                            : new LoginResult(LoginStatus.SessionEnded);
                    }

                    if (string.Equals(errorCode, "session_expired", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(errorCode, "session_revoked", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(errorCode, "invalid_token", StringComparison.OrdinalIgnoreCase))
                    {
                        // These codes leave no way to recover, so the session is cleared locally
                        // before SessionEnded is reported.
                        await TalvetecSession.ClearAsync();
                        return new LoginResult(LoginStatus.SessionEnded);
                    }
                }
            }

            // Reached for non-401 failures, for 401s with unknown or missing codes, for
            // non-"jalsatix" 401s and for a second expiry on the retry.
            Trace.WriteLine($"[SubscriptionSync] Login: server returned {response.StatusCode}");
            // The status is recorded as a tag such as "http_500".
            TrackInteractiveLogin(interactive, authInfo.Provider, $"http_{(int)response.StatusCode}");
            return new LoginResult(LoginStatus.Failed);
        }
        catch (HttpRequestException ex)
        {
            Trace.WriteLine($"[SubscriptionSync] Login network error: {ex.Message}");
            TrackInteractiveLogin(interactive, authInfo.Provider, "network_error");
            // Only jalsatix sessions report NetworkError, letting callers keep that session; other
            // providers report a plain failure.
            return authInfo.Provider == "jalsatix"
                ? new LoginResult(LoginStatus.NetworkError)
                : new LoginResult(LoginStatus.Failed);
        }
        catch (TaskCanceledException)
        {
            // A client timeout is mapped exactly like a network error: NetworkError for "jalsatix"
            // and Failed for every other provider.
            Trace.WriteLine("[SubscriptionSync] Login request timed out");
            TrackInteractiveLogin(interactive, authInfo.Provider, "timeout");
            return authInfo.Provider == "jalsatix"
                ? new LoginResult(LoginStatus.NetworkError)
                : new LoginResult(LoginStatus.Failed);
        }
    }

    /// <summary>
    /// Records a funnel step only for interactive logins, so non-interactive logins leave no
    /// analytics trace. The result is a short tag such as "new_user", "link_offer", "timeout" or
    /// "http_401".
    /// </summary>
    private static void TrackInteractiveLogin(
        bool interactive,
        string provider,
        string result)
    {
        if (!interactive)
        {
            return;
        }

        AnalyticsFunnel.Step(
            "account_server_login",
            new Dictionary<string, string>
            {
                ["provider"] = provider,
                ["result"] = result
            });
    }

    /// <summary>
    /// Tells the server about a logout for the currently resolved provider. It only logs the
    /// outcome, swallows network errors and timeouts, and clears no local tokens itself. Call it
    /// while the provider is still signed in: once its tokens are gone, ResolveAuthInfoAsync
    /// returns null and the server is never told.
    /// </summary>
    public async Task LogoutAsync()
    {
        var authInfo = await ResolveAuthInfoAsync();

        if (authInfo == null)
        {
            Trace.WriteLine("[SubscriptionSync] No authenticated provider found, skipping logout");
            return;
        }

        try
        {
            using var request = CreateRequest(HttpMethod.Post, authInfo.Value, LogoutEndpoint);
            using var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                Trace.WriteLine($"[SubscriptionSync] Logout logged for provider {authInfo.Value.Provider}");
            }
            else
            {
                Trace.WriteLine($"[SubscriptionSync] Logout: server returned {response.StatusCode}");
            }
        }
        catch (HttpRequestException ex)
        {
            Trace.WriteLine($"[SubscriptionSync] Logout network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            Trace.WriteLine("[SubscriptionSync] Logout request timed out");
        }
    }

    /// <summary>
    /// Attaches OnSubscriptionUpdated to the static UpdateSubscription event. The flag makes
    /// repeated calls harmless, so the handler is attached only once.
    /// </summary>
    public static void RegisterAutoSync()
    {
        if (_autoSyncRegistered)
            return;

        _autoSyncRegistered = true;

        jalsaTix.Subscriptions.Subscriptions.UpdateSubscription += OnSubscriptionUpdated;
    }

    /// <summary>
    /// Detaches the handler and clears the flag, so a later RegisterAutoSync can attach it again.
    /// </summary>
    public static void UnregisterAutoSync()
    {
        if (!_autoSyncRegistered)
            return;

        _autoSyncRegistered = false;

        jalsaTix.Subscriptions.Subscriptions.UpdateSubscription -= OnSubscriptionUpdated;
    }

    /// <summary>
    /// One-shot handler: it unregisters itself first, so only the first UpdateSubscription event
    /// after registration can start a sync, and RegisterAutoSync must be called again for another.
    /// If the subscription is not yet checked, that event is used up without syncing. The sync runs
    /// on a fresh instance and is not awaited. The try covers only what runs synchronously before
    /// SyncAsync's first await.
    /// </summary>
    static async void OnSubscriptionUpdated(object? sender, EventArgs e)
    {
        UnregisterAutoSync();

        if (!jalsaTix.Subscriptions.Subscriptions.Instance.IsSubscriptionChecked) return;

        try
        {
            var service = new SubscriptionSyncService();

            _ = service.SyncAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Fetches the server's current subscription and, when it has an id, copies it into the
    /// Subscriptions singleton and into storage through ApplyServerSubscriptionAsync. Returns true
    /// only when a subscription with a non-empty id was applied. It returns false for no provider,
    /// a non-success status, an empty id, a network error or a timeout. Unlike
    /// FetchServerSubscriptionAsync, it sends nothing local and does not pass through
    /// ProcessSyncResponseAsync.
    /// </summary>
    public async Task<bool> GetActiveTalvetecSubscriptionAsync()
    {
        var authInfo = await ResolveAuthInfoAsync();
        if (authInfo == null)
        {
            return false;
        }
        
        try
        {
            using var request = CreateRequest(HttpMethod.Get, authInfo.Value, SubscriptionEndpoint);
            using var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                
                // Only jalsatix sessions get refresh-or-end handling; any other non-success status
                // just returns false.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    && authInfo.Value.Provider == "jalsatix")
                {
                    // Uses the same "code"/"error" extraction as SendLoginRequestAsync. An
                    // unparsable body leaves errorCode null and ends in return false.
                    var body = await response.Content.ReadAsStringAsync();
                    string? errorCode = null;
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(body);
                        if (doc.RootElement.TryGetProperty("code", out var codeProp)
                            || doc.RootElement.TryGetProperty("error", out codeProp))
                        {
                            errorCode = codeProp.GetString();
                        }
                    }
                    catch { }

                    if (string.Equals(errorCode, "access_token_expired", StringComparison.OrdinalIgnoreCase))
                    {
                        // The session is refreshed once and the GET is retried with the new token.
                        // If the refresh fails, the retry fails or the retry returns no id,
                        // control falls through to false with no further action.
                        var refreshResult = await TalvetecSession.RefreshAsync();
                        if (refreshResult.IsValid)
                        {
                            var retryAuth = new AuthInfo("jalsatix", refreshResult.AccessToken!, null, null);
                            using var retryRequest = CreateRequest(HttpMethod.Get, retryAuth, SubscriptionEndpoint);
                            using var retryResponse = await _httpClient.SendAsync(retryRequest);
                            if (retryResponse.IsSuccessStatusCode)
                            {
                                var retryServerSub = await retryResponse.Content.ReadFromJsonAsync<SubscriptionSyncResponse>();
                                if (retryServerSub != null && !string.IsNullOrEmpty(retryServerSub.SubscriptionId))
                                {
                                    await ApplyServerSubscriptionAsync(jalsaTix.Subscriptions.Subscriptions.Instance, retryServerSub);
                                    return true;
                                }
                            }
                        }
                    }
                    else if (string.Equals(errorCode, "identity_unlinked", StringComparison.OrdinalIgnoreCase))
                    {
                        // Handing the case to AuthSessionEndedHandler is not awaited, so this
                        // method returns false before that handling finishes.
                        _ = AuthSessionEndedHandler.HandleAsync(LoginStatus.IdentityUnlinked);
                    }
                    else if (string.Equals(errorCode, "session_expired", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(errorCode, "session_revoked", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(errorCode, "invalid_token", StringComparison.OrdinalIgnoreCase))
                    {
                        _ = AuthSessionEndedHandler.HandleAsync(LoginStatus.SessionEnded);
                    }
                }

                return false;
            }

            // A JSON null body or an empty SubscriptionId means there is no active subscription;
            // the method returns false and leaves local state untouched.
            var serverSub = await response.Content.ReadFromJsonAsync<SubscriptionSyncResponse>();
            if (serverSub == null || String.IsNullOrEmpty(serverSub.SubscriptionId)) return false;

            if (!string.IsNullOrEmpty(serverSub.SubscriptionId))
            {
                var subs = jalsaTix.Subscriptions.Subscriptions.Instance;

                // ApplyServerSubscriptionAsync already catches its own storage failures, so this
                // catch only sees exceptions thrown while resolving fields or setting properties.
                try
                {
                    await ApplyServerSubscriptionAsync(subs, serverSub);

                    Trace.WriteLine($"[GetActiveTalvetecSubscriptionAsync] get TALVETEC subscription: {serverSub.SubscriptionId}");
                }
                catch
                {
                    Trace.WriteLine("[GetActiveTalvetecSubscriptionAsync] error saving subscription to secure storage");
                    return false;
                }
                    
            }

            Trace.WriteLine($"[GetActiveTalvetecSubscriptionAsync] Sync applied: {serverSub.SubscriptionId} ({serverSub.SubscriptionType})");

            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Posts the locally known subscription (id, type and purchase id) together with app and device
    /// info to the sync endpoint, then lets ProcessSyncResponseAsync reconcile local state with the
    /// server's answer. Returns NotAuthenticated when no provider resolves. Returns Error for a
    /// non-success status, an empty body, a network error or a timeout. SyncAsync is the entry
    /// point that runs this method one call at a time.
    /// </summary>
    public async Task<SyncStatus> FetchServerSubscriptionAsync()
    {
        var authInfo = await ResolveAuthInfoAsync();
        if (authInfo == null)
        {
            Trace.WriteLine("[SubscriptionSync] No authenticated provider found, skipping fetch");
            return SyncStatus.NotAuthenticated;
        }

        var subs = jalsaTix.Subscriptions.Subscriptions.Instance;
        // The DTO is built once, before the try, so the same body can be sent again on the
        // token-refresh retry.
        var requestDto = new SubscriptionSyncRequest
        {
            AppId = AppInfo.Current.PackageName,
            AppVersion = AppInfo.Current.VersionString,
            Platform = DeviceInfo.Current.Platform.ToString(),
            DeviceName = GetDeviceName(),
            InstallationKey = await InstallationKeyProvider.GetAsync(),
            SubscriptionId = subs.CurrentSubscriptionId,
            SubscriptionType = subs.GetCurrentTypeSubscription().ToString(),
            PurchaseId = string.IsNullOrEmpty(subs.CurrentPurchaseId) ? null : subs.CurrentPurchaseId
        };

        try
        {
            using var request = CreateRequest(HttpMethod.Post, authInfo.Value, SyncEndpoint);
            request.Content = JsonContent.Create(requestDto);
            using var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var serverSub = await response.Content.ReadFromJsonAsync<SubscriptionSyncResponse>();
                if (serverSub == null)
                {
                    Trace.WriteLine("[SubscriptionSync] Sync: empty response from server");
                    return SyncStatus.Error;
                }

                return await ProcessSyncResponseAsync(subs, serverSub);
            }

            // As in GetActiveTalvetecSubscriptionAsync, only "jalsatix" 401s are examined; a 401
            // from any other provider ends as Error.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                && authInfo.Value.Provider == "jalsatix")
            {
                var body = await response.Content.ReadAsStringAsync();
                string? errorCode = null;
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("code", out var codeProp)
                        || doc.RootElement.TryGetProperty("error", out codeProp))
                    {
                        errorCode = codeProp.GetString();
                    }
                }
                catch { }

                if (string.Equals(errorCode, "access_token_expired", StringComparison.OrdinalIgnoreCase))
                {
                    // A successful retry is reconciled as usual. A failed refresh, a failed retry
                    // or an empty retry body all fall through to Error.
                    var refreshResult = await TalvetecSession.RefreshAsync();
                    if (refreshResult.IsValid)
                    {
                        var retryAuth = new AuthInfo("jalsatix", refreshResult.AccessToken!, null, null);
                        using var retryRequest = CreateRequest(HttpMethod.Post, retryAuth, SyncEndpoint);
                        retryRequest.Content = JsonContent.Create(requestDto);
                        using var retryResponse = await _httpClient.SendAsync(retryRequest);
                        if (retryResponse.IsSuccessStatusCode)
                        {
                            var retryServerSub = await retryResponse.Content.ReadFromJsonAsync<SubscriptionSyncResponse>();
                            if (retryServerSub != null)
                            {
                                return await ProcessSyncResponseAsync(subs, retryServerSub);
                            }
                        }
                    }
                }
                else if (string.Equals(errorCode, "identity_unlinked", StringComparison.OrdinalIgnoreCase))
                {
                    // Session-ending handling starts without being awaited, and this method still
                    // returns Error.
                    _ = AuthSessionEndedHandler.HandleAsync(LoginStatus.IdentityUnlinked);
                }
                else if (string.Equals(errorCode, "session_expired", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(errorCode, "session_revoked", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(errorCode, "invalid_token", StringComparison.OrdinalIgnoreCase))
                {
                    _ = AuthSessionEndedHandler.HandleAsync(LoginStatus.SessionEnded);
                }
            }

            // After a failed retry this still logs the original 401, because response is the first
            // reply.
            Trace.WriteLine($"[SubscriptionSync] Sync: server returned {response.StatusCode}");
            return SyncStatus.Error;
        }
        catch (HttpRequestException ex)
        {
            Trace.WriteLine($"[SubscriptionSync] Sync network error: {ex.Message}");
            return SyncStatus.Error;
        }
        catch (TaskCanceledException)
        {
            Trace.WriteLine("[SubscriptionSync] Sync request timed out");
            return SyncStatus.Error;
        }
    }

    /// <summary>
    /// Classifies the server reply as "none", "trial" or "paid" and reports it through
    /// AnalyticsFunnel.Once. The key passed includes the state, for example
    /// "subscription_first_seen_trial", so each state has its own key.
    /// </summary>
    private static void TrackSubscriptionFirstSeen(SubscriptionSyncResponse serverSub)
    {
        // ToLower plus an ordinal compare makes "NONE" or "None" match. A null type gives null,
        // which compares unequal to "none", so the reply counts as a subscription whenever the id
        // is set.
        var hasSubscription = !string.IsNullOrEmpty(serverSub.SubscriptionId)
            && string.CompareOrdinal(serverSub.SubscriptionType?.ToLower(), "none") != 0;
        var state = !hasSubscription
            ? "none"
            : serverSub.IsTrial
                ? "trial"
                : "paid";

        var payload = new Dictionary<string, string>
        {
            ["state"] = state
        };

        if (hasSubscription)
        {
            // Source is reported only for real subscriptions; a missing source becomes "unknown".
            payload["source"] = string.IsNullOrEmpty(serverSub.Source)
                ? "unknown"
                : serverSub.Source;
        }

        AnalyticsFunnel.Once("subscription_first_seen", payload, $"subscription_first_seen_{state}");
    }

    /// <summary>
    /// Reconciles local subscription state with the server's and tells the caller what to do next.
    /// With no server subscription, local state is switched off and SubscriptionMustBeChecked is
    /// returned. With the same id as local, the fields are refreshed and Success is returned,
    /// except for source "rustore_old", which writes nothing and returns SubscriptionMustBeChecked.
    /// With a different id, the server's version is written first; "rustore_old" then gives
    /// SubscriptionMustBeChecked and any other source gives SubscriptionMustBeUpdated.
    /// </summary>
    private static async Task<SyncStatus> ProcessSyncResponseAsync(
        jalsaTix.Subscriptions.Subscriptions subs,
        SubscriptionSyncResponse serverSub)
    {
        TrackSubscriptionFirstSeen(serverSub);

        // Server reports no active subscription
        if (string.IsNullOrEmpty(serverSub.SubscriptionId) || string.CompareOrdinal(serverSub.SubscriptionType?.ToLower(), "none") == 0)
        {
            // The flag is set before SubscriptionOff runs, so anything that runs during
            // SubscriptionOff already sees it true.
            subs.IsSubscriptionChecked = true;

            subs.SubscriptionOff();

            Trace.WriteLine("[SubscriptionSync] Sync: server reports no active subscription");
            return SyncStatus.SubscriptionMustBeChecked;
        }

        // The comparison is ordinal and case-sensitive, so ids that differ only in case count as
        // different subscriptions. A null local id never matches here, because the server id is
        // already known to be non-empty.
        if (String.Compare(serverSub.SubscriptionId, subs.CurrentSubscriptionId, StringComparison.Ordinal) == 0)
        {
            // Same subscription — refresh fields
            if (serverSub.Source == "rustore_old")
            {
                Trace.WriteLine("[SubscriptionSync] Sync: server subscription is from old RuStore data");
                return SyncStatus.SubscriptionMustBeChecked;
            }

            // Success means local fields now mirror the server. IsSubscriptionChecked is not set
            // in this branch.
            await ApplyServerSubscriptionAsync(subs, serverSub);
            
            Trace.WriteLine("[SubscriptionSync] Sync: server subscription matches current, fields refreshed");
            return SyncStatus.Success;
        }
        else
        {
            // Unlike the same-id branch, "rustore_old" data is written before the early return, so
            // local storage holds it in either case.
            subs.IsSubscriptionChecked = true;

            // Different subscription — apply server's version
            await ApplyServerSubscriptionAsync(subs, serverSub);
            
            
            if (serverSub.Source == "rustore_old")
            {
                Trace.WriteLine("[SubscriptionSync] Sync: server subscription is from old RuStore data");
                return SyncStatus.SubscriptionMustBeChecked;
            }
            else if (serverSub.Source == "talvetec")
            {
                Trace.WriteLine("[SubscriptionSync] TALVETEC subscription synced: " + serverSub.SubscriptionId);
            }
            

            Trace.WriteLine($"[SubscriptionSync] Sync applied: {serverSub.SubscriptionId} ({serverSub.SubscriptionType})");
            return SyncStatus.SubscriptionMustBeUpdated;
        }
    }

    /// <summary>
    /// Normalizes the raw server fields through SubscriptionSyncFieldsResolver, assigns them to the
    /// singleton, then persists each one along with a check timestamp. In-memory values are set
    /// before any storage write. If a write throws, the remaining writes are skipped and the memory
    /// values stay updated. The exception is logged by type name only and not rethrown.
    /// </summary>
    private static async Task ApplyServerSubscriptionAsync(
        jalsaTix.Subscriptions.Subscriptions subs,
        SubscriptionSyncResponse serverSub)
    {
        var fields = SubscriptionSyncFieldsResolver.Resolve(
            serverSub.SubscriptionId,
            serverSub.SubscriptionName,
            serverSub.MaxDevices,
            serverSub.PurchaseId,
            serverSub.ExpiresAt,
            serverSub.Source,
            serverSub.SubscriptionType);

        subs.CurrentSubscriptionId = fields.SubscriptionId;
        subs.CurrentSubscriptionName = fields.SubscriptionName;
        subs.CurrentSubscriptionMaxDevices = fields.MaxDevices;
        subs.CurrentPurchaseId = fields.PurchaseId;
        subs.CurrentExpiresAt = fields.ExpiresAt;
        subs.CurrentSubscriptionSource = fields.Source;
        subs.CurrentSubscriptionType = fields.Type;

        try
        {
            // Write back to secure storage
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentSubscriptionId", subs.CurrentSubscriptionId);
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentSubscriptionName", subs.CurrentSubscriptionName);
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentSubscriptionMaxDevices", subs.CurrentSubscriptionMaxDevices.ToString());
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentSubscriptionSource", subs.CurrentSubscriptionSource);
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentSubscriptionType", subs.CurrentSubscriptionType);
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentPurchaseId", subs.CurrentPurchaseId);
            // Expiry is stored as a UTC file-time tick count. DateTime.MinValue means no expiry
            // and is stored as an empty string; it needs this special case because ToFileTimeUtc
            // throws for dates before the 1601 file-time epoch.
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("CurrentExpiresAt", subs.CurrentExpiresAt == DateTime.MinValue ? string.Empty : subs.CurrentExpiresAt.ToFileTimeUtc().ToString());
            // Records when this sync happened, in the same file-time format.
            await jalsaTix.Subscriptions.Subscriptions.SetStoredValueAsync("DateCheckCurrentSubscription", DateTime.UtcNow.ToFileTimeUtc().ToString());
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SubscriptionSync] Failed to save subscription to secure storage: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Guards SyncAsync on this instance only; every other instance has its own semaphore.
    /// </summary>
    private readonly SemaphoreSlim _syncSemaphore = new (1, 1);

    /// <summary>
    /// Runs FetchServerSubscriptionAsync one call at a time on this instance, so overlapping calls
    /// wait their turn. The finally releases the slot even when the fetch throws.
    /// </summary>
    public async Task<SyncStatus> SyncAsync()
    {
        // Только одна синхронизация одновременно
        await _syncSemaphore.WaitAsync();
        
        try
        {
            return await FetchServerSubscriptionAsync();
        }
        finally
        {
            _syncSemaphore.Release();
        }

    }


    /// <summary>
    /// Reads the "email" claim from the payload of a dot-separated id token; only the second
    /// segment is decoded. That segment is base64url, so padding is restored and '-' and '_' are
    /// mapped back to '+' and '/' before decoding. Example: a 22-character payload gives pad = (4 -
    /// 22 % 4) % 4 = 2, so "==" is appended; a length divisible by 4 gives pad 0. Bad base64,
    /// non-JSON data or a missing claim all return null.
    /// </summary>
    private static string? ExtractEmailFromIdToken(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken)) return null;
        var parts = idToken.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var payload = parts[1];
            var pad = (4 - payload.Length % 4) % 4;
            var bytes = Convert.FromBase64String(
                (payload + new string('=', pad)).Replace('-', '+').Replace('_', '/'));
            using var doc = System.Text.Json.JsonDocument.Parse(bytes);
            return doc.RootElement.TryGetProperty("email", out var emailProp)
                ? emailProp.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Static, so ResolveAuthInfoAsync calls from any instance run one at a time. This includes the
    /// VK ID refresh it may perform, which therefore never runs twice in parallel.
    /// </summary>
    private static readonly SemaphoreSlim ResolveAuthSemaphore = new (1, 1);

    /// <summary>
    /// Providers are tried in a fixed order: jalsatix session first, then VK ID, Google, TBank. The
    /// first one with a usable token wins, so a user signed in with several providers is always
    /// identified by the earliest in this order.
    /// </summary>
    private static async Task<AuthInfo?> ResolveAuthInfoAsync(bool bLogin = false)
    {
        // bLogin forces a VK ID refresh. The method returns null when no provider has a usable
        // token. The finally releases the lock on every path, including the early returns.
        await ResolveAuthSemaphore.WaitAsync();

        try
        {
            // A session whose auth header has an empty secret is passed over, and the next
            // provider is tried.
            if (await TalvetecSession.IsAuthenticatedAsync())
            {
                var authHeader = await TalvetecSession.GetAuthHeaderAsync();
                if (authHeader != null && !string.IsNullOrEmpty(authHeader.Value.Secret))
                {
                    return new AuthInfo("jalsatix", authHeader.Value.Secret);
                }
            }

            if (await VKIDTokenStorage.IsAuthenticatedAsync())
            {
                var token = await VKIDTokenStorage.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    var expired = await VKIDTokenStorage.IsTokenExpiredAsync();

                    // On login the VK ID token is refreshed even when it has not expired, so the
                    // server receives a fresh one. If the refresh fails, an unexpired token is
                    // still used, and an expired one falls through to Google.
                    if (expired || bLogin)
                    {
                        var refreshResult = await VKIDAuthService.RefreshStoredTokensAsync();
                        if (refreshResult == RefreshStatus.Success)
                        {
                            Trace.WriteLine("[SubscriptionSync] VK ID token refreshed successfully");

                            expired = false;

                            // The stored token is read again after a successful refresh, because
                            // the refresh replaced it.
                            token = await VKIDTokenStorage.GetAccessTokenAsync();
                        }
                    }

                    if (!expired)
                    {
                        // VK ID and Google requests also carry the id token, sent as X-Id-Token,
                        // and the email decoded from it for the login body.
                        var idToken = await VKIDTokenStorage.GetIdTokenAsync();
                        var email = ExtractEmailFromIdToken(idToken);
                        return new AuthInfo("vkid", token, email, IdToken: idToken);
                    }

                    Trace.WriteLine("[SubscriptionSync] VK ID token expired, skipping");
                }
            }

            if (await GoogleTokenStorage.IsAuthenticatedAsync())
            {
                var token = await GoogleTokenStorage.GetAccessTokenAsync();
                // Google tokens are never refreshed here; an expired one is simply skipped and
                // TBank is tried next.
                if (!string.IsNullOrEmpty(token) && !await GoogleTokenStorage.IsTokenExpiredAsync())
                {
                    var idToken = await GoogleTokenStorage.GetIdTokenAsync();
                    return new AuthInfo("google", token, ExtractEmailFromIdToken(idToken), IdToken: idToken);
                }
            }

            if (await TBankTokenStorage.IsAuthenticatedAsync())
            {
                var token = await TBankTokenStorage.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    // TBank requests carry no email and no id token.
                    if (!await TBankTokenStorage.IsTokenExpiredAsync())
                        return new AuthInfo("tbank", token);

                    Trace.WriteLine("[SubscriptionSync] TBank token expired, skipping");
                }
            }
        }
        finally
        {
            ResolveAuthSemaphore.Release();
        }
        
        // Reached only when every provider was skipped.
        return null;
    }

    /// <summary>
    /// Provider is sent as X-Auth-Provider and AccessToken as the bearer token. Email is used only
    /// in the login body. IdToken becomes a header only when it is non-empty.
    /// </summary>
    private readonly record struct AuthInfo(string Provider, string AccessToken, string? Email = null, string? IdToken = null);

    /// <summary>
    /// Builds an absolute request from BaseUrl plus the endpoint, with a bearer token and the
    /// provider name in X-Auth-Provider; X-Id-Token is added only when an id token is present. The
    /// caller owns the returned message and disposes it.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, AuthInfo authInfo, string endpoint)
    {
        var request = new HttpRequestMessage(method, BaseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authInfo.AccessToken);
        request.Headers.Add("X-Auth-Provider", authInfo.Provider);
        if (!string.IsNullOrEmpty(authInfo.IdToken))
            request.Headers.Add("X-Id-Token", authInfo.IdToken);
        return request;
    }

    /// <summary>
    /// Prefers the device name. When that name is blank or just repeats the model, it builds
    /// "manufacturer model" unless the model already begins with the manufacturer. Example: name
    /// "X1", model "X1", manufacturer "M" gives "M X1"; model "M X1" with manufacturer "m" gives
    /// just "M X1".
    /// </summary>
    private static string GetDeviceName()
    {
        // На Android Name часто равно Model (особенно в old API levels), на Windows — часто имя ПК
        var name = DeviceInfo.Current.Name;
        var model = DeviceInfo.Current.Model;
        var manufacturer = DeviceInfo.Current.Manufacturer;

        // Если Name и Model совпадают, пытаемся взять Manufacturer + Model
        if (string.IsNullOrWhiteSpace(name) || name == model)
        {
            // The prefix check ignores case, and a blank manufacturer falls back to the bare
            // model.
            if (!string.IsNullOrWhiteSpace(manufacturer) && !model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
                return $"{manufacturer} {model}";
            return model;
        }

        // A distinct, non-blank name is returned as it is, without the manufacturer or model.
        return name;
    }
}
