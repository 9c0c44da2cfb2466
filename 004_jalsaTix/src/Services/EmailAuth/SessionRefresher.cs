namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Lifecycle of the jalsaTix session's access token: hands out the stored token while it is
/// valid, renews it with the refresh token when it lapses or when forced (one refresh at a time,
/// shared by all waiting callers), saves the renewed set, and ends the session (store cleared,
/// <see cref="SessionEnded"/> raised) when the server rejects the refresh or the session is over.
/// </summary>
public sealed class SessionRefresher
{
    /// <summary>
    /// A token this close to its expiry is renewed before use, so it does not lapse in flight.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);

    private readonly ISessionTokenStore _store;
    private readonly AccountApiClient _apiClient;
    private readonly object _gate = new();
    private Task<SessionAccessResult>? _refreshTask;

    public SessionRefresher(ISessionTokenStore store, AccountApiClient apiClient)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(apiClient);
        _store = store;
        _apiClient = apiClient;
        // The client retries a request once after an access_token_expired answer, with the token
        // renewed here.
        _apiClient.AccessTokenExpired = async ct =>
            (await GetValidAccessTokenAsync(force: true, ct: ct).ConfigureAwait(false)).IsValid;
    }

    /// <summary>
    /// Raised after the session ended and its tokens were cleared; the reason is the
    /// <see cref="SessionAccessStatus"/> name: "Expired", "Revoked" or "IdentityUnlinked".
    /// </summary>
    public event Action<string?>? SessionEnded;

    public async Task<SessionAccessResult> GetValidAccessTokenAsync(bool force = false, CancellationToken ct = default)
    {
        var tokens = await _store.LoadAsync().ConfigureAwait(false);
        if (tokens is null || string.IsNullOrEmpty(tokens.AccessToken))
            return new SessionAccessResult(SessionAccessStatus.NoSession);

        var now = DateTime.UtcNow;
        if (!force
            && tokens.AccessTokenExpiresAt.ToUniversalTime() - ExpirySkew > now
            && tokens.SessionExpiresAt.ToUniversalTime() > now)
        {
            return new SessionAccessResult(SessionAccessStatus.Valid, tokens.AccessToken);
        }

        // Single flight: callers arriving while a refresh runs wait for that one. The refresh
        // itself is not bound to any caller's token, so one caller giving up does not cancel it
        // for the others.
        Task<SessionAccessResult> refresh;
        lock (_gate)
        {
            if (_refreshTask is null)
            {
                var started = Task.Run(() => RefreshAsync(tokens));
                _refreshTask = started;
                _ = started.ContinueWith(_ =>
                {
                    lock (_gate)
                    {
                        if (_refreshTask == started)
                            _refreshTask = null;
                    }
                }, TaskScheduler.Default);
            }

            refresh = _refreshTask;
        }

        return await refresh.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task<SessionAccessResult> RefreshAsync(SessionTokenSet tokens)
    {
        var now = DateTime.UtcNow;
        // Past the session's absolute end, or with a lapsed refresh token, nothing can renew it.
        if (tokens.SessionExpiresAt.ToUniversalTime() <= now || tokens.RefreshTokenExpiresAt.ToUniversalTime() <= now)
            return await EndAsync(SessionAccessStatus.Expired).ConfigureAwait(false);

        var result = await _apiClient.RefreshAsync(tokens.RefreshToken).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            var fresh = result.Value!;
            // The refresh answer carries no e-mail; the session keeps the one it signed in with.
            var renewed = new SessionTokenSet(
                fresh.AccessToken,
                fresh.AccessTokenExpiresAt,
                fresh.RefreshToken,
                fresh.RefreshTokenExpiresAt,
                fresh.SessionExpiresAt,
                tokens.LoginEmail);
            await _store.SaveAsync(renewed).ConfigureAwait(false);
            return new SessionAccessResult(SessionAccessStatus.Valid, renewed.AccessToken);
        }

        // Only a 401 rejects the refresh token. No answer, a throttle or a server fault keeps the
        // session for a later try.
        if (result.IsNetworkError || result.Error is not { HttpStatus: 401 } error)
            return new SessionAccessResult(SessionAccessStatus.NetworkError);

        return await EndAsync(error.Code switch
        {
            "session_revoked" => SessionAccessStatus.Revoked,
            "identity_unlinked" => SessionAccessStatus.IdentityUnlinked,
            _ => SessionAccessStatus.Expired,
        }).ConfigureAwait(false);
    }

    private async Task<SessionAccessResult> EndAsync(SessionAccessStatus status)
    {
        await _store.ClearAsync().ConfigureAwait(false);
        SessionEnded?.Invoke(status.ToString());
        return new SessionAccessResult(status);
    }
}
