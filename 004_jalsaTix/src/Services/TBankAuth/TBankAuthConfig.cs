using System.Diagnostics.CodeAnalysis;
using jalsaTix.Services.Auth;

namespace jalsaTix.Services.TBankAuth;

/// <summary>Конфигурация OAuth 2.0 / OpenID Connect для T-ID провайдера.</summary>
public sealed record TBankAuthConfig
{
	/// <summary>
	/// Базовый URL OIDC-эндпоинта авторизации в T-ID.
	/// </summary>
	public string AuthorizeUrl { get; init; } = "https://id.tbank.ru/auth/authorize";

	/// <summary>
	/// URL эндпоинта обмена кода на токены (используется только как документация: обмен выполняет jalsaTix.Api).
	/// </summary>
	public string TokenUrl { get; init; } = "https://id.tbank.ru/auth/token";

	/// <summary>
	/// URL эндпоинта получения данных о пользователе по T-ID (документация).
	/// </summary>
	public string UserInfoUrl { get; init; } = "https://id.tbank.ru/userinfo/userinfo";

	/// <summary>
	/// Идентификатор клиента (Client ID) зарегистрированного в T-ID приложения.
	/// </summary>
	public string ClientId { get; init; } = string.Empty;

	/// <summary>
	/// URI перенаправления, зарегистрированный в конфигурации T-ID приложения и в списке разрешённых redirect_uri бэкенда.
	/// </summary>
	public string RedirectUri { get; init; } = "jalsatix://tid-callback";

	/// <summary>
	/// Метод преобразования code_verifier в code_challenge. T-ID поддерживает только "S256".
	/// </summary>
	public string CodeChallengeMethod => "S256";

	/// <summary>
	/// Преобразует параметры конфигурации T-ID в общую конфигурацию OAuth-сервиса.
	/// Обмен кода на токены выполняется на бэкенде (jalsaTix.Api).
	/// </summary>
	/// <returns>Конфигурация <see cref="OAuthConfig"/> для подключения к T-ID.</returns>
	public OAuthConfig ToOAuthConfig()
		=> new()
		{
			ProviderName = "TBank",
			AuthorizeUrl = AuthorizeUrl,
			BackendTokenUrl = "https://api.app-backend.example/auth/tbank/token",
			BackendTokenUrlDev = "https://apidev.app-backend.example/auth/tbank/token",
			ClientId = ClientId,
			RedirectUri = RedirectUri,
			CodeChallengeMethod = CodeChallengeMethod,
			AdditionalAuthParams = new Dictionary<string, string>
			{
				["response_mode"] = "query"
			}
		};
}
