using System.Threading.Tasks;
using jalsaTix.Services.Auth;

namespace jalsaTix.Services.TBankAuth;

/// <summary>Хранилище токенов для T-ID авторизации.</summary>
public static class TBankTokenStorage
{
	/// <summary>
	/// Экземпляр хранилища для T-ID (OAuth 2.0 / OpenID Connect).
	/// Владелец ресурса для входа, токенов и данных пользователя — бэкенд (jalsaTix.Api);
	/// хранение в SecureStorage — кэш для офлайн-сценариев и для обратной совместимости с прежними ключами.
	/// </summary>
	private static readonly OAuthTokenStorage _storage = new("tbank");

	/// <summary>Получает общее хранилище токенов T-ID.</summary>
	public static OAuthTokenStorage Instance => _storage;

	/// <summary>Сохраняет токены T-ID в хранилище.</summary>
	/// <param name="tokenResponse">Полученные T-ID токены.</param>
	/// <returns>Задача сохранения.</returns>
	public static Task SaveTokensAsync(OAuthTokenResponse tokenResponse)
		=> _storage.SaveTokensAsync(tokenResponse);

	/// <summary>Проверяет, авторизован ли пользователь через T-ID.</summary>
	/// <returns>True, если пользователь авторизован.</returns>
	public static Task<bool> IsAuthenticatedAsync()
		=> _storage.IsAuthenticatedAsync();

	/// <summary>Получает сохраненный access token T-ID.</summary>
	/// <returns>Access token или null, если не найден.</returns>
	public static Task<string?> GetAccessTokenAsync()
		=> _storage.GetAccessTokenAsync();

	/// <summary>Получает сохраненный refresh token T-ID.</summary>
	/// <returns>Refresh token или null, если не найден.</returns>
	public static Task<string?> GetRefreshTokenAsync()
		=> _storage.GetRefreshTokenAsync();

	/// <summary>Проверяет, истек ли срок действия токена T-ID.</summary>
	/// <returns>True, если токен истек или частично валиден.</returns>
	public static Task<bool> IsTokenExpiredAsync()
		=> _storage.IsTokenExpiredAsync();

	/// <summary>Удаляет все сохраненные токены T-ID.</summary>
	public static void ClearTokens()
		=> _storage.ClearTokens();
}
