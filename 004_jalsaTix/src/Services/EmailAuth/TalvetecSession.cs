using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.VKIDAuth;

namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Платформенный фасад jalsaTix-сессии.
///
/// Держит единственный экземпляр <see cref="SessionRefresher"/> и <see cref="AccountApiClient"/>
/// на процесс. Хранилище — <see cref="ISessionTokenStore"/> (SecureStorage, под iazsession_*-ключами);
/// вызывающий код работает через свойства и методы ниже, а заголовок авторизации получает через
/// <see cref="GetAuthHeaderAsync"/>.
/// </summary>
public static class TalvetecSession
{
    /// <summary>
    /// One store instance is shared by the session facade and the refresher, so saves and clears
    /// through either are seen by both.
    /// </summary>
    private static readonly ISessionTokenStore s_store = new TalvetecSessionTokenStorage();
    private static readonly HttpClient s_httpClient = new HttpClient();
    /// <summary>
    /// The credential callback prefers the jalsaTix session and falls back to a VK ID token;
    /// returning null means the request goes out without credentials.
    /// </summary>
    private static readonly AccountApiClient s_apiClient = new AccountApiClient(
        s_httpClient,
        Auth.ApiBaseUrl.Value,
        async ct =>
        {
            var talvetec = await GetAuthHeaderAsync(ct);
            // An empty secret is treated like no session, so the VK ID fallback is tried instead
            // of sending an empty header.
            if (talvetec is not null && !string.IsNullOrEmpty(talvetec.Value.Secret))
            {
                return (talvetec.Value.Scheme, talvetec.Value.Secret);
            }

            if (await VKIDTokenStorage.IsAuthenticatedAsync())
            {
                var accessToken = await VKIDTokenStorage.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(accessToken))
                {
                    return ("vkid", accessToken);
                }
            }

            return null;
        });
    /// <summary>
    /// Declared after the API client on purpose: static field initializers run in textual order, so
    /// moving this line above it would pass a null client.
    /// </summary>
    private static readonly SessionRefresher s_refresher = new(s_store, s_apiClient);

    private static volatile string? s_cachedLoginEmail;

    static TalvetecSession()
    {
        s_refresher.SessionEnded += reason =>
        {
            // Any reason string other than the two known ones, including null, maps to Expired.
            var mapped = reason switch
            {
                "IdentityUnlinked" => AuthSessionEndReason.IdentityUnlinked,
                "Revoked" => AuthSessionEndReason.Revoked,
                _ => AuthSessionEndReason.Expired,
            };
            SessionEnded?.Invoke(mapped);
        };
    }

    /// <summary>Срабатывает, когда refresher завершил jalsaTix-сессию; причина приведена к <see cref="AuthSessionEndReason"/>.</summary>
    public static event Action<AuthSessionEndReason>? SessionEnded;

    /// <summary>SecureStorage-хранилище токенов jalsaTix-сессии.</summary>
    public static ISessionTokenStore Store => s_store;

    /// <summary>Клиент API аккаунта на общем HttpClient; авторизуется jalsaTix-сессией, иначе токеном VK ID.</summary>
    public static AccountApiClient ApiClient => s_apiClient;

    /// <summary>Общая точка входа к жизненному циклу access-токена.</summary>
    public static SessionRefresher Refresher => s_refresher;

    /// <summary>
    /// True, только если в хранилище лежит access-токен и не истёк <c>SessionExpiresAt</c>.
    /// На успех кэширует login-email для <see cref="GetCachedLoginEmail"/>.
    /// </summary>
    public static async Task<bool> IsAuthenticatedAsync()
    {
        var tokens = await s_store.LoadAsync();
        if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken))
        {
            return false;
        }

        // A token that is present but past the session expiry counts as signed out; the cached
        // email is not updated in that case.
        if (tokens.SessionExpiresAt <= DateTime.UtcNow)
        {
            return false;
        }

        s_cachedLoginEmail = tokens.LoginEmail;
        return true;
    }

    /// <summary>
    /// Валидный access-токен jalsaTix-сессии (при необходимости обновлённый) в виде схемы
    /// <c>"jalsatix"</c> и секрета, либо <c>null</c>, если действующего токена нет.
    /// </summary>
    public static async Task<(string Scheme, string Secret)?> GetAuthHeaderAsync(CancellationToken ct = default)
    {
        // Without force, the refresher decides whether a refresh is needed; an invalid result
        // yields null rather than an exception.
        var result = await s_refresher.GetValidAccessTokenAsync(force: false, ct: ct);
        return result.IsValid ? ("jalsatix", result.AccessToken!) : null;
    }

    /// <summary>Принудительно обновляет access-токен и возвращает результат.</summary>
    public static Task<SessionAccessResult> RefreshAsync(CancellationToken ct = default)
        => s_refresher.GetValidAccessTokenAsync(force: true, ct: ct);

    /// <summary>
    /// Login-email текущей сессии: из памяти, а если там пусто — из SecureStorage.
    /// Чистится вместе с сессией в <see cref="ClearAsync"/>.
    /// </summary>
    public static string? GetCachedLoginEmail()
    {
        if (s_cachedLoginEmail is not null)
        {
            return s_cachedLoginEmail;
        }

        // После холодного старта кэш пуст — читаем e-mail напрямую из SecureStorage.
        try
        {
            // Blocks the calling thread on SecureStorage; any storage error reads as no email. A
            // null result leaves the cache empty, so the next call reads storage again.
            return s_cachedLoginEmail = Microsoft.Maui.Storage.SecureStorage.Default.GetAsync("iazsession_login_email")
                .GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Сохраняет свежую jalsaTix-сессию и кэширует её login-email.
    /// </summary>
    public static async Task SaveSessionAsync(SessionTokenSet tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // The cache is set before the write, so a failing save can leave the in-memory email ahead
        // of storage.
        s_cachedLoginEmail = tokens.LoginEmail;
        await s_store.SaveAsync(tokens);
    }

    /// <summary>
    /// Полностью удаляет jalsaTix-сессию: кэш login-email и все токены в хранилище.
    /// </summary>
    public static async Task ClearAsync()
    {
        // The cache is cleared first so a concurrent GetCachedLoginEmail cannot return the old
        // email from memory once clearing starts.
        s_cachedLoginEmail = null;
        await s_store.ClearAsync();
    }
}
