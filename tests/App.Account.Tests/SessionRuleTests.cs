using jalsaTix.ItemDataLib.Account;
using jalsaTix.Services.EmailAuth;
using Xunit;

namespace App.Account.Tests;

/// <summary>
/// The session rules the account jobs rest on, on AccountApiClient and SessionRefresher joined as
/// TalvetecSession joins them (the refresher renews the client's token), with the tokens in memory
/// and a server whose access tokens last one second.
/// </summary>
public sealed class SessionRuleTests : IDisposable
{
    private readonly StandInServer _server = new("--AccessTokenSeconds", "1");
    private readonly MemoryTokenStore _store = new();
    private readonly List<string?> _ended = new();
    private readonly AccountApiClient _api;
    private readonly SessionRefresher _refresher;

    public SessionRuleTests() => (_api, _refresher) = Join(_server.BaseUrl);

    public void Dispose() => _server.Dispose();

    private (AccountApiClient, SessionRefresher) Join(string baseUrl)
    {
        SessionRefresher? refresher = null;
        var api = new AccountApiClient(new HttpClient(), baseUrl, async ct =>
            await refresher!.GetValidAccessTokenAsync(false, ct) is { IsValid: true } r ? ("jalsatix", r.AccessToken!) : null);
        refresher = new SessionRefresher(_store, api);
        refresher.SessionEnded += _ended.Add;
        return (api, refresher);
    }

    /// <summary>Signs a new account in; its tokens are stored as the app believes them: access good for an hour.</summary>
    private async Task<string> SignInAsync()
    {
        var email = $"r{Guid.NewGuid():N}@example.test";
        await _api.RegisterAsync(email, "Rules-Pass-123", true, "app");
        var s = (await _api.ConfirmRegistrationAsync(email, _server.Code(email, "registration"), "app")).Value!.Session!;
        _store.Tokens = new SessionTokenSet(s.AccessToken, DateTime.UtcNow.AddHours(1), s.RefreshToken, s.RefreshTokenExpiresAt, s.SessionExpiresAt, email);
        return email;
    }

    [Fact]
    public async Task AccessTokenExpiredAnswer_RefreshesAndRetries()
    {
        var email = await SignInAsync();
        var before = _store.Tokens!.RefreshToken;
        await Task.Delay(1500);

        var methods = await _api.GetLoginMethodsAsync();
        Assert.True(methods.IsSuccess, methods.Error?.Code);
        Assert.Equal(email, Assert.Single(methods.Value!.LoginMethods).Email);
        Assert.NotEqual(before, _store.Tokens?.RefreshToken);
        Assert.Empty(_ended);
    }

    /// <summary>Ways a session ends at refresh: the store is cleared and SessionEnded names the reason.</summary>
    [Theory]
    [InlineData("logged_out", SessionAccessStatus.Revoked)]
    [InlineData("session_over", SessionAccessStatus.Expired)]
    [InlineData("unknown_refresh_token", SessionAccessStatus.Expired)]
    public async Task EndedSession_ClearsTokens_RaisesSessionEnded(string how, SessionAccessStatus expected)
    {
        await SignInAsync();
        var t = _store.Tokens!;
        switch (how)
        {
            case "logged_out": await _api.LogoutAsync(t.RefreshToken); break;
            case "session_over": _store.Tokens = t with { SessionExpiresAt = DateTime.UtcNow.AddSeconds(-1) }; break;
            case "unknown_refresh_token": _store.Tokens = t with { RefreshToken = "not-issued" }; break;
        }

        Assert.Equal(expected, (await _refresher.GetValidAccessTokenAsync(force: true)).Status);
        Assert.Null(_store.Tokens);
        Assert.Equal([expected.ToString()], _ended);
    }

    /// <summary>No answer from the server: the call reports a network error and the session is kept for a later try.</summary>
    [Fact]
    public async Task Unreachable_IsNetworkError_SessionKept()
    {
        await SignInAsync();
        var (api, refresher) = Join("http://127.0.0.1:9");

        Assert.True((await api.LoginAsync("a@example.test", "Rules-Pass-123", "app")).IsNetworkError);
        Assert.Equal(SessionAccessStatus.NetworkError, (await refresher.GetValidAccessTokenAsync(force: true)).Status);
        Assert.NotNull(_store.Tokens);
        Assert.Empty(_ended);
    }

    /// <summary>Failure bodies: the server's code and details are kept; a body without a code reads as http_STATUS.</summary>
    [Theory]
    [InlineData("", "invalid_code")]
    [InlineData("/missing", "http_404")]
    public async Task Failures_CarryTheServersCode(string prefix, string code)
    {
        var email = $"f{Guid.NewGuid():N}@example.test";
        var (api, _) = Join(_server.BaseUrl + prefix);
        await _api.RegisterAsync(email, "Rules-Pass-123", true, "app");
        var right = _server.Code(email, "registration");

        var result = await api.ConfirmRegistrationAsync(email, right == "000000" ? "111111" : "000000", "app");
        Assert.Equal(code, result.Error?.Code);
        Assert.Equal(prefix == "" ? 4 : null, result.Error?.AttemptsLeft);
    }
}
