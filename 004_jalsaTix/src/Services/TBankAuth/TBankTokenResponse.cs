using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using jalsaTix.Services.Auth;

namespace jalsaTix.Services.TBankAuth;

/// <summary>Ответ от T-ID OIDC-эндпоинта обмена кода на токены.</summary>
/// <remarks>
/// Оставлен только для обратной совместимости (deprecated): в приложение приходят
/// <see cref="OAuthTokenResponse"/> после обмена кода на бэкенде. Конвертация — <see cref="FromOAuth"/>.
/// </remarks>
[Obsolete("Используйте jalsaTix.Services.Auth.OAuthTokenResponse")]
public sealed record TBankTokenResponse
{
	/// <summary>Преобразует общий ответ бэкенд-обмена в T-ID-совместимое представление (только для ранее сохранённых данных).</summary>
	public static TBankTokenResponse FromOAuth(OAuthTokenResponse oauth)
		=> new()
		{
			AccessToken = oauth.AccessToken,
			TokenType = oauth.TokenType,
			ExpiresIn = oauth.ExpiresIn,
			IdToken = oauth.IdToken,
			RefreshToken = oauth.RefreshToken
		};

	/// <summary>
	/// Токен доступа для запросов к API T-ID.
	/// </summary>
	[JsonPropertyName("access_token")]
	public string AccessToken { get; init; } = string.Empty;

	/// <summary>
	/// Тип токена (обычно "Bearer").
	/// </summary>
	[JsonPropertyName("token_type")]
	public string TokenType { get; init; } = string.Empty;

	/// <summary>
	/// Время жизни access_token в секундах.
	/// </summary>
	[JsonPropertyName("expires_in")]
	public int ExpiresIn { get; init; }

	/// <summary>
	/// ID токен (JWT) пользователя.
	/// </summary>
	[JsonPropertyName("id_token")]
	public string? IdToken { get; init; }

	/// <summary>
	/// Токен обновления (refresh_token) для продления сессии.
	/// </summary>
	[JsonPropertyName("refresh_token")]
	public string? RefreshToken { get; init; }
}
