using Microsoft.Maui.Storage;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Локальный кэш данных пользователя VK ID для UI.
/// Хранит фото профиля, отображаемое имя и email между запусками приложения.
/// </summary>
public static class VKIDUserInfoStorage
{
    /// <summary>
    /// These values are stored in Preferences, not SecureStorage. VKIDAuthService clears them
    /// together with the tokens on logout and on forced relogin.
    /// </summary>
    private const string PrefKeyPhotoUrl = "vkid_user_photo_url";
    private const string PrefKeyName = "vkid_user_name";
    private const string PrefKeyEmail = "vkid_user_email";

    /// <summary>
    /// Кэшировать URL фото из user endpoint.
    /// </summary>
    public static void CachePhotoUrl(string? photoUrl)
    {
        // A null or whitespace value removes the key instead of storing a blank, so an empty
        // update never leaves an old photo behind.
        if (string.IsNullOrWhiteSpace(photoUrl))
        {
            Preferences.Default.Remove(PrefKeyPhotoUrl);
            return;
        }

        Preferences.Default.Set(PrefKeyPhotoUrl, photoUrl);
    }

    /// <summary>
    /// Получить кэшированный URL фото профиля.
    /// Если ранее не кэшировался, возвращает null.
    /// </summary>
    public static string? GetCachedPhotoUrl()
    {
        // The empty-string default and the whitespace check return null both for a key that was
        // never set and for a blank value.
        var value = Preferences.Default.Get(PrefKeyPhotoUrl, string.Empty);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Очистить кэш фото профиля.
    /// </summary>
    public static void ClearCachedPhotoUrl()
    {
        Preferences.Default.Remove(PrefKeyPhotoUrl);
    }

    /// <summary>
    /// Кэшировать отображаемое имя пользователя.
    /// </summary>
    public static void CacheName(string? name)
    {
        // Same rule as the photo: a blank name deletes the cached one.
        if (string.IsNullOrWhiteSpace(name))
        {
            Preferences.Default.Remove(PrefKeyName);
            return;
        }

        Preferences.Default.Set(PrefKeyName, name);
    }

    /// <summary>
    /// Получить кэшированное отображаемое имя пользователя.
    /// </summary>
    public static string? GetCachedName()
    {
        var value = Preferences.Default.Get(PrefKeyName, string.Empty);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Очистить кэш имени пользователя.
    /// </summary>
    public static void ClearCachedName()
    {
        Preferences.Default.Remove(PrefKeyName);
    }

    /// <summary>
    /// Кэшировать email пользователя.
    /// </summary>
    public static void CacheEmail(string? email)
    {
        // A null email from the user endpoint deletes the previously cached email.
        if (string.IsNullOrWhiteSpace(email))
        {
            Preferences.Default.Remove(PrefKeyEmail);
            return;
        }

        Preferences.Default.Set(PrefKeyEmail, email);
    }

    /// <summary>
    /// Получить кэшированный email пользователя.
    /// </summary>
    public static string? GetCachedEmail()
    {
        var value = Preferences.Default.Get(PrefKeyEmail, string.Empty);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Очистить кэш email пользователя.
    /// </summary>
    public static void ClearCachedEmail()
    {
        Preferences.Default.Remove(PrefKeyEmail);
    }

    /// <summary>
    /// Очистить весь кэш информации о пользователе (фото, имя, email).
    /// </summary>
    public static void ClearCachedUserInfo()
    {
        // Removes all three keys. The get methods then return null until the next profile update.
        ClearCachedPhotoUrl();
        ClearCachedName();
        ClearCachedEmail();
    }
}
