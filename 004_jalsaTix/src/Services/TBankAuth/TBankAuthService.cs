using System;
using System.Net.Http;
using System.Threading.Tasks;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;

namespace jalsaTix.Services.TBankAuth;

/// <summary>Сервис авторизации через T-ID.</summary>
public sealed class TBankAuthService
{
	private readonly OAuthService _oauthService;

	/// <summary>Инициализация сервиса.</summary>
	/// <param name="config">Конфигурационные параметры T-ID провайдера.</param>
	/// <exception cref="ArgumentNullException">Возникает, если конфигурация <paramref name="config"/> равна null.</exception>
	public TBankAuthService(TBankAuthConfig config) : this(config, new HttpClient())
	{
	}

	/// <summary>Инициализация сервиса.</summary>
	/// <param name="config">Конфигурационные параметры T-ID провайдера.</param>
	/// <param name="httpClient">Используемый HTTP-клиент для запросов.</param>
	/// <exception cref="ArgumentNullException">Возникает, если конфигурация <paramref name="config"/> или клиент <paramref name="httpClient"/> равны null.</exception>
	public TBankAuthService(TBankAuthConfig config, HttpClient httpClient)
	{
		// Both checks run before the inner service is built, so a null argument never leaves a
		// half-wired instance with subscribed handlers.
		ArgumentNullException.ThrowIfNull(config);
		ArgumentNullException.ThrowIfNull(httpClient);

		// The exchange URLs, response_mode and S256 challenge method all come from the config
		// conversion, so changing them belongs in TBankAuthConfig, not here.
		_oauthService = new OAuthService(config.ToOAuthConfig(), httpClient);
		// Handlers re-raise the inner events with this service as sender, so subscribers see the
		// T-ID service rather than the shared OAuth service that actually finished the flow.
		_oauthService.AuthorizationCompleted += (s, e) => AuthorizationCompleted?.Invoke(this, e);
		// Failure is reported as a plain message string; subscribers get no exception object.
		_oauthService.AuthorizationFailed += (s, e) => AuthorizationFailed?.Invoke(this, e);
	}

	/// <summary>Происходит после успешного завершения авторизации через T-ID (обмен кода на токены выполнен на бэкенде).</summary>
	public event EventHandler<OAuthTokenResponse>? AuthorizationCompleted;

	/// <summary>Происходит при возникновении ошибки в процессе авторизации через T-ID.</summary>
	public event EventHandler<string>? AuthorizationFailed;

	/// <summary>Получает внутренний OAuth-сервис, используемый этим провайдером.</summary>
	public OAuthService OAuthService => _oauthService;

	/// <summary>Формирует URL для запуска авторизации через T-ID.</summary>
	/// <returns>URL для открытия в браузере.</returns>
	public string BuildAuthorizationUrl()
		=> _oauthService.BuildAuthorizationUrl();

	/// <summary>Проверяет, соответствует ли переданный URL редиректу T-ID авторизации.</summary>
	/// <param name="uri">URL входящей ссылки.</param>
	/// <returns>True, если это ответ от T-ID авторизации.</returns>
	public bool IsCallbackUri(string? uri)
		=> _oauthService.IsCallbackUri(uri);

	/// <summary>Извлекает authorization code из callback URL.</summary>
	/// <param name="callbackUri">URL, полученный после завершения авторизации.</param>
	/// <returns>Authorization code или null, если параметр не найден.</returns>
	public static string? ExtractAuthorizationCode(string? callbackUri)
		=> Auth.OAuthService.ExtractAuthorizationCode(callbackUri);

	/// <summary>Обрабатывает ответ авторизации T-ID: извлекает код и обменивает его на токены на бэкенде (токены в приложение не приходят).</summary>
	/// <param name="callbackUri">URL возврата с redirect_uri и code.</param>
	/// <returns>Задача обработки ответа.</returns>
	public Task HandleCallbackAsync(string callbackUri)
		=> _oauthService.HandleCallbackAsync(
			callbackUri,
			AppResource.TBankAuthCodeNotFound,
			AppResource.TBankAuthFlowNotStarted);

	/// <summary>Сбрасывает текущее авторизационное состояние (in-memory).</summary>
	/// <remarks>
	/// Используется только в рамках текущей активной сессии авторизации T-ID.
	/// Для полного сброса всех токенов и данных пользователя используйте <see cref="TBankTokenStorage"/>.
	/// </remarks>
	public void ResetAuthorizationState()
		=> _oauthService.ResetAuthorizationState();
}
