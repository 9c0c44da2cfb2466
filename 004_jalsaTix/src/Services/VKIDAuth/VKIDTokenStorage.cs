/*
 * Keeps the VK ID session in two places. Tokens go through one shared OAuthTokenStorage created
 * with "vkid". Device_id and auth state are kept directly in SecureStorage under their own keys.
 * ClearTokens wipes both places at once, so a cleared session leaves none of the inputs that a
 * refresh needs.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using VKIDAuthService = jalsaTix.Services.VKIDAuth.VKIDAuthService;
using OAuthTokenStorage = jalsaTix.Services.Auth.OAuthTokenStorage;
using OAuthTokenResponse = jalsaTix.Services.Auth.OAuthTokenResponse;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Сохранение и загрузка токенов VK ID из SecureStorage.
/// </summary>
public static class VKIDTokenStorage
{
    private const string KeyDeviceId = "vkid_device_id";
    private const string KeyState = "vkid_auth_state";

    /// <summary>
    /// A single static instance shared by every caller, also exposed through Instance.
    /// </summary>
    private static readonly OAuthTokenStorage _storage = new("vkid");

    public static OAuthTokenStorage Instance => _storage;

    public static Task SaveTokensAsync(OAuthTokenResponse tokenResponse)
        => _storage.SaveTokensAsync(tokenResponse);

    public static Task<bool> IsAuthenticatedAsync()
        => _storage.IsAuthenticatedAsync();

    public static Task<string?> GetAccessTokenAsync()
        => _storage.GetAccessTokenAsync();

    public static Task<string?> GetRefreshTokenAsync()
        => _storage.GetRefreshTokenAsync();

    public static Task<bool> IsTokenExpiredAsync()
        => _storage.IsTokenExpiredAsync();

    /// <summary>
    /// Removing device_id and state as well means a refresh attempted after clearing finds them
    /// missing and returns ReloginRequired.
    /// </summary>
    public static void ClearTokens()
    {
        _storage.ClearTokens();
        SecureStorage.Default.Remove(KeyDeviceId);
        SecureStorage.Default.Remove(KeyState);
    }

    /// <summary>Сохранить device_id (нужен для refresh-запросов)</summary>
    public static Task SaveDeviceIdAsync(string deviceId)
        => SecureStorage.Default.SetAsync(KeyDeviceId, deviceId);

    /// <summary>Получить id_token (JWT) для верификации на бэкенде</summary>
    public static Task<string?> GetIdTokenAsync()
        => _storage.GetIdTokenAsync();

    /// <summary>Получить device_id для refresh-запросов</summary>
    public static Task<string?> GetDeviceIdAsync()
        => SecureStorage.Default.GetAsync(KeyDeviceId);

    /// <summary>Сохранить state для refresh-запросов</summary>
    public static Task SaveStateAsync(string state)
        => SecureStorage.Default.SetAsync(KeyState, state);

    /// <summary>Получить state для refresh-запросов</summary>
    public static Task<string?> GetStateAsync()
        => SecureStorage.Default.GetAsync(KeyState);
}
