namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Конфигурация сервиса VK ID (OAuth 2.1).
/// </summary>
public sealed record VKIDAuthConfig
{
    /// <summary>ID приложения VK ID</summary>
    public int ClientId { get; init; } = 0;

    /// <summary>Защищённый ключ приложения</summary>
    public string ClientSecret { get; init; } = "YOUR_CLIENT_SECRET";

    /// <summary>
    /// Redirect URI для callback авторизации (SDK v2 формат).
    /// Формат: vk{client_id}://vk.ru/blank.html
    /// </summary>
    public string RedirectUri { get; init; } = "vk0://vk.ru/blank.html";
}
