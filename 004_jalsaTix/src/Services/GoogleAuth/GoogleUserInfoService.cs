using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using jalsaTix.Models;
using Microsoft.Maui.Storage;

namespace jalsaTix.Services.GoogleAuth;

/// <summary>
/// Fetches OIDC userinfo (photo, name, email) and caches it in preferences.
/// Read-only; failures return null.
/// </summary>
public sealed class GoogleUserInfoService
{
    /// <summary>
    /// The OIDC userinfo endpoint; the fields returned depend on the openid/email/profile scopes
    /// requested at sign-in.
    /// </summary>
    private static readonly string UserInfoUrl = Auth.ApiBaseUrl.Rebase("https://www.googleapis.com/oauth2/v3/userinfo");
    private const string PrefKeyPhotoUrl = "google_user_photo_url";
    private const string PrefKeyName = "google_user_name";
    private const string PrefKeyEmail = "google_user_email";
    private readonly HttpClient _httpClient;

    /// <summary>
    /// This owns a fresh HttpClient; pass one in to share a handler or stub it in tests.
    /// </summary>
    public GoogleUserInfoService() : this(new HttpClient())
    {
    }

    public GoogleUserInfoService(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    /// <summary>
    /// Retrieves userinfo via Bearer access_token. Returns <c>null</c> on any network
    /// or parsing error.
    /// </summary>
    public async Task<GoogleUserInfo?> GetUserInfoAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // An empty token throws to the caller before the try block, so it is never turned into a
        // null result.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, UserInfoUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Non-2xx statuses, including 401 for an expired token, throw here and end as null.
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<GoogleUserInfo>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Cancellation is swallowed here too, so a cancelled call returns null instead of
            // throwing.
            return null;
        }
    }

    /// <summary>
    /// Сохраняет photo URL; пустое/whitespace → очистка.
    /// </summary>
    public static void CachePhotoUrl(string? photoUrl)
    {
        if (string.IsNullOrWhiteSpace(photoUrl))
        {
            Preferences.Default.Remove(PrefKeyPhotoUrl);
            return;
        }

        Preferences.Default.Set(PrefKeyPhotoUrl, photoUrl);
    }

    /// <summary>
    /// Photo URL из кэша или null.
    /// </summary>
    public static string? GetCachedPhotoUrl()
    {
        // An empty-string default means missing and blank values are both reported as null.
        var v = Preferences.Default.Get(PrefKeyPhotoUrl, string.Empty);
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>
    /// Очищает кэшированный photo URL.
    /// </summary>
    public static void ClearCachedPhoto() => Preferences.Default.Remove(PrefKeyPhotoUrl);

    /// <summary>
    /// Сохраняет имя; whitespace → очистка.
    /// </summary>
    public static void CacheName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            Preferences.Default.Remove(PrefKeyName);
            return;
        }

        Preferences.Default.Set(PrefKeyName, name);
    }

    /// <summary>
    /// Имя из кэша или null.
    /// </summary>
    public static string? GetCachedName()
    {
        var v = Preferences.Default.Get(PrefKeyName, string.Empty);
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>
    /// Очистка имени — независимо от фото.
    /// </summary>
    public static void ClearCachedName() => Preferences.Default.Remove(PrefKeyName);

    /// <summary>
    /// Сохраняет email; whitespace → очистка.
    /// </summary>
    public static void CacheEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            Preferences.Default.Remove(PrefKeyEmail);
            return;
        }

        Preferences.Default.Set(PrefKeyEmail, email);
    }

    /// <summary>
    /// Email из кэша или null.
    /// </summary>
    public static string? GetCachedEmail()
    {
        var v = Preferences.Default.Get(PrefKeyEmail, string.Empty);
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>
    /// Очистка email — независимо от фото/имени.
    /// </summary>
    public static void ClearCachedEmail() => Preferences.Default.Remove(PrefKeyEmail);

    /// <summary>
    /// Полная очистка кэша userinfo.
    /// </summary>
    public static void ClearCachedUserInfo()
    {
        // Each field is cleared independently, so a partial cache from earlier calls is fully
        // removed.
        ClearCachedPhoto();
        ClearCachedName();
        ClearCachedEmail();
    }
}

/// <summary>
/// Userinfo Google: <c>sub</c> — account id, <c>picture</c> — photo URL,
/// <c>name</c> — full name, <c>email</c> — account email.
/// </summary>
[Preserve(AllMembers = true)]
public sealed record GoogleUserInfo
{
    /// <summary>
    /// Стабильный идентификатор Google-аккаунта.
    /// </summary>
    [JsonPropertyName("sub")]
    public string Sub { get; init; } = string.Empty;

    /// <summary>
    /// Name, picture and email may be missing from the response, depending on the scopes granted
    /// and the account.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("picture")]
    public string? Picture { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }
}
