/*
 * Stores a session token set as six separate SecureStorage strings and rebuilds it on load.
 * LoadAsync returns null unless both tokens are non-empty and all three expiry strings parse; the
 * login email is optional. SaveAsync writes expiries as UTC round-trip strings, so parsing them
 * with RoundtripKind gives back UTC values. ClearAsync removes all six keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Account;

namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// <see cref="ISessionTokenStore"/> поверх MAUI SecureStorage: access-токен, refresh-токен,
/// их сроки, срок сессии и login-email под ключами <c>iazsession_*</c>. Сроки хранятся в UTC
/// в round-trip-формате.
/// </summary>
public sealed class TalvetecSessionTokenStorage : ISessionTokenStore
{
    /// <summary>
    /// TalvetecSession.GetCachedLoginEmail reads the "iazsession_login_email" literal directly, so
    /// renaming KeyLoginEmail would break that fallback.
    /// </summary>
    private const string KeyAccessToken = "iazsession_access_token";
    private const string KeyAccessExpiresAt = "iazsession_access_expires_at";
    private const string KeyRefreshToken = "iazsession_refresh_token";
    private const string KeyRefreshExpiresAt = "iazsession_refresh_expires_at";
    private const string KeySessionExpiresAt = "iazsession_session_expires_at";
    private const string KeyLoginEmail = "iazsession_login_email";

    public async Task<SessionTokenSet?> LoadAsync()
    {
        var accessToken = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(KeyAccessToken);
        var refreshToken = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(KeyRefreshToken);
        // If either token is missing, the set counts as no session and the expiry keys are never
        // read.
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
        {
            return null;
        }

        var accessExpStr = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(KeyAccessExpiresAt);
        var refreshExpStr = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(KeyRefreshExpiresAt);
        var sessionExpStr = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(KeySessionExpiresAt);
        var loginEmail = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(KeyLoginEmail);
        // A missing key yields a null string, and TryParse fails on it too. So an absent or
        // malformed expiry discards the whole set rather than substituting a default.
        if (!DateTime.TryParse(accessExpStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var accessExp))
        {
            return null;
        }

        if (!DateTime.TryParse(refreshExpStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var refreshExp))
        {
            return null;
        }

        if (!DateTime.TryParse(sessionExpStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var sessionExp))
        {
            return null;
        }

        // loginEmail may be null here; only the tokens and the three expiries are required.
        return new SessionTokenSet(accessToken, accessExp, refreshToken, refreshExp, sessionExp, loginEmail);
    }

    public async Task SaveAsync(SessionTokenSet tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(KeyRefreshToken, tokens.RefreshToken);
        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(KeyAccessToken, tokens.AccessToken);
        // ToUniversalTime treats an Unspecified kind as local, and "O" on a UTC value ends in Z.
        // That Z lets RoundtripKind restore DateTimeKind.Utc on load, which the SessionExpiresAt
        // comparison with DateTime.UtcNow relies on.
        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(KeyAccessExpiresAt, tokens.AccessTokenExpiresAt.ToUniversalTime().ToString("O"));
        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(KeyRefreshExpiresAt, tokens.RefreshTokenExpiresAt.ToUniversalTime().ToString("O"));
        await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(KeySessionExpiresAt, tokens.SessionExpiresAt.ToUniversalTime().ToString("O"));
        // An empty email removes the key, so an email from a previous session does not survive
        // into this one.
        if (!string.IsNullOrEmpty(tokens.LoginEmail))
        {
            await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(KeyLoginEmail, tokens.LoginEmail);
        }
        else
        {
            Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeyLoginEmail);
        }
    }

    /// <summary>
    /// SecureStorage.Remove is synchronous, so the task is already complete when returned.
    /// </summary>
    public Task ClearAsync()
    {
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeyAccessToken);
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeyAccessExpiresAt);
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeyRefreshToken);
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeyRefreshExpiresAt);
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeySessionExpiresAt);
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(KeyLoginEmail);
        return Task.CompletedTask;
    }
}
