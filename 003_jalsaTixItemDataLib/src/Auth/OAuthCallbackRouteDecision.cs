using System;

namespace jalsaTix.ItemDataLib.Auth;

/// <summary>
/// Решение маршрутизации коллбэка OAuth в чистом виде, без platform-Intent, чтобы поведение
/// можно было тестировать unit-тестами.
/// </summary>
public static class OAuthCallbackRouteDecision
{
    /// <summary>
    /// Определяет получателя по префиксу URI коллбэка. Здесь мы только решаем, отдавать ли URI
    /// обработчику VK ID. Совпадение префикса регистронезависимое.
    /// </summary>
    public static OAuthCallbackProvider Resolve(string? uri, string? vkidRedirectUriPrefix)
    {
        // A blank prefix must be rejected here: StartsWith with an empty prefix is true for every
        // URI, so every callback would be routed to VK ID.
        if (string.IsNullOrWhiteSpace(uri) || string.IsNullOrWhiteSpace(vkidRedirectUriPrefix))
            return OAuthCallbackProvider.Unknown;

        if (!uri.StartsWith(vkidRedirectUriPrefix, StringComparison.OrdinalIgnoreCase))
            return OAuthCallbackProvider.Unknown;

        return OAuthCallbackProvider.VKID;
    }
}
