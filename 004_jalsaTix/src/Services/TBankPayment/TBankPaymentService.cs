using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using jalsaTix.Models;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.TBankAuth;
using jalsaTix.Services.VKIDAuth;

namespace jalsaTix.Services.TBankPayment;

/// <summary>
/// Сервис для работы с платежами через T-Bank (инициализация, получение статуса).
/// </summary>
public sealed class TBankPaymentService
{
    private const string InitEndpoint = "/api/payment/tbank/init";
    private const string StatusEndpointTemplate = "/api/payment/tbank/status/{0}";

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Read on every request, so a changed API base URL applies without recreating the service.
    /// </summary>
    private static string BaseUrl => Services.Auth.ApiBaseUrl.Value;

    #region Публичные методы

    /// <summary>
    /// Default client with a 30 second timeout; a timeout surfaces as an exception caught in the
    /// callers and reported as failure.
    /// </summary>
    public TBankPaymentService() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
    {
    }
    public TBankPaymentService(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    /// <summary>
    /// Инициализация платежа и получение URL для оплаты через T-Bank.
    /// </summary>
    /// <param name="subscriptionId">ID подписки</param>
    /// <param name="subscriptionType">Тип подписки (promo, full)</param>
    /// <param name="authInfo">Информация аутентификации</param>
    /// <param name="autoRenew">Согласие плательщика на автопродление.</param>
    /// <param name="consentFormVersion">Версия формы согласия. При автопродлении по умолчанию "1.0".</param>
    /// <returns>Результат с orderId и paymentUrl</returns>
    public async Task<TBankInitPaymentResult> InitPaymentAsync(string subscriptionId,
        string subscriptionType,
        TBankPaymentAuthInfo authInfo,
        bool autoRenew,
        string? consentFormVersion = null,
        string? customerEmail = null)
    {
        try
        {
            using var request = CreateRequest(HttpMethod.Post, authInfo, InitEndpoint);
            // Добавляем согласие плательщика на автопродление.
            request.Content = JsonContent.Create(new TBankInitPaymentRequest
            {
                SubscriptionId = subscriptionId,
                SubscriptionType = subscriptionType,
                AutoRenew = autoRenew,
                ConsentFormVersion = autoRenew ? (consentFormVersion ?? "1.0") : consentFormVersion,
                // Опциональный email плательщика; пустая строка и whitespace → присылаем null.
                CustomerEmail = string.IsNullOrWhiteSpace(customerEmail) ? null : customerEmail.Trim()
            });

            // Tracked before sending, so the event records the choice even when the request later
            // fails.
            AnalyticsService.TrackEvent("auto_renew_consent", new Dictionary<string, string>
            {
                { "granted", autoRenew.ToString() }
            });

            using var response = await _httpClient.SendAsync(request);

            // Failure body is logged in full and then parsed for an error code; a non-JSON body
            // leaves ErrorCode null but still returns the HTTP status.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                Trace.WriteLine($"[TBankPayment] Init failed {(int)response.StatusCode}: {errorBody}");
                // Пытаемся извлечь код ошибки из ответа (напр. insufficient_balance)
                string? errorCode = null;
                try
                {
                    var errorObj = System.Text.Json.JsonSerializer.Deserialize<TBankApiErrorResponse>(errorBody);
                    errorCode = errorObj?.Error;
                }
                catch (JsonException) { }

                return new TBankInitPaymentResult
                {
                    Success = false,
                    ErrorCode = errorCode,
                    HttpStatusCode = (int)response.StatusCode
                };
            }

            // A success response with an empty or unexpected body yields Success true with null
            // OrderId and PaymentUrl; callers must check them.
            var result = await response.Content.ReadFromJsonAsync<TBankInitPaymentResponse>();
            return new TBankInitPaymentResult
            {
                Success = true,
                OrderId = result?.OrderId,
                PaymentUrl = result?.PaymentUrl,
                HttpStatusCode = (int)response.StatusCode
            };
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TBankPayment] InitPaymentAsync error: {ex.Message}");
            // HttpStatusCode 0 marks a failure with no HTTP response at all, such as a network
            // error, timeout or bad URL.
            return new TBankInitPaymentResult { Success = false, HttpStatusCode = 0 };
        }
    }

    /// <summary>
    /// Запрос статуса платежа по orderId и возврат полного объекта для UI.
    /// </summary>
    public async Task<TBankPaymentStatusResponse?> GetPaymentStatusAsync(string orderId, TBankPaymentAuthInfo authInfo)
    {
        try
        {
            // Escaping keeps an order id containing '/' or '?' inside one path segment.
            var statusEndpoint = string.Format(StatusEndpointTemplate, Uri.EscapeDataString(orderId));
            using var request = CreateRequest(HttpMethod.Get, authInfo, statusEndpoint);

            using var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                Trace.WriteLine($"[TBankPayment] GetStatus failed {(int)response.StatusCode} for orderId={orderId}");
                // Null covers both HTTP errors and exceptions, so a poll cannot tell a transient
                // error from a pending payment.
                return null;
            }

            var statusResponse = await response.Content.ReadFromJsonAsync<TBankPaymentStatusResponse>();
            return statusResponse;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TBankPayment] GetPaymentStatusAsync error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Опрашивает статус платежа до финального (success или failed) или до таймаута.
    /// </summary>
    /// <param name="orderId">ID заказа от talveTec Server</param>
    /// <param name="authInfo">Информация аутентификации</param>
    /// <param name="timeoutSeconds">Таймаут ожидания в секундах (по умолчанию 120)</param>
    /// <param name="pollIntervalMs">Интервал опроса в миллисекундах (по умолчанию 4000)</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Финальный DTO со статусом success/failed; null при таймауте или отмене.</returns>
    public async Task<TBankPaymentStatusResponse?> PollPaymentStatusAsync(
        string orderId,
        TBankPaymentAuthInfo authInfo,
        int timeoutSeconds = 120,
        int pollIntervalMs = 4000,
        CancellationToken ct = default)
    {
        // Deadline is wall-clock UTC; with the defaults there are about 30 status requests, each
        // of up to 30 seconds of HTTP time, so the real wait can exceed timeoutSeconds.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);

        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            var statusResponse = await GetPaymentStatusAsync(orderId, authInfo);

            // Any other outcome, or a null response, counts as still pending and keeps polling.
            if (statusResponse is { Outcome: "success" or "failed" })
            {
                return statusResponse;
            }

            try
            {
                // Cancelling during the delay breaks out; cancelling during a request is noticed
                // only at the next loop check.
                await Task.Delay(pollIntervalMs, ct);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }

        // Also logged on cancellation, not only on timeout.
        Trace.WriteLine($"[TBankPayment] Polling timeout for orderId={orderId}");
        return null;
    }

    /// <summary>
    /// Создаёт HTTP-запрос с заполненными заголовками аутентификации.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, TBankPaymentAuthInfo authInfo, string endpoint)
    {
        // Endpoint starts with '/', so BaseUrl must not end with one or the path gets a double
        // slash.
        var request = new HttpRequestMessage(method, BaseUrl + endpoint);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authInfo.AccessToken);
        request.Headers.Add("X-Auth-Provider", authInfo.Provider);

        // Only VK ID and Google supply an id token; other providers send no X-Id-Token header.
        if (!string.IsNullOrEmpty(authInfo.IdToken))
        {
            request.Headers.Add("X-Id-Token", authInfo.IdToken);
        }

        return request;
    }

    #endregion

    #region Статические методы

    // Семафор для блокировки доступа к ресурсу в критической секции
    private static readonly SemaphoreSlim s_authSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Определяет текущего аутентифицированного пользователя среди доступных провайдеров.
    /// Провайдеры проверяются по очереди, возвращается первый с действующим токеном.
    /// </summary>
    /// <returns>Информация аутентификации или null, если пользователь не авторизован ни в одном провайдере.</returns>
    public static async Task<TBankPaymentAuthInfo?> ResolveAuthInfoAsync()
    {
        // Ждём освобождения семафора, чтобы проверки провайдеров не выполнялись параллельно
        await s_authSemaphore.WaitAsync();

        try
        {
            string? token;
        
            // Проверяем TALVETEC-токен из Email Auth
            if (await TalvetecSession.IsAuthenticatedAsync())
            {
                var authHeader = await TalvetecSession.GetAuthHeaderAsync();
                // Session reported as authenticated but without a header value falls through to
                // the next provider.
                if (authHeader != null && !string.IsNullOrEmpty(authHeader.Value.Item2))
                    return new TBankPaymentAuthInfo(
                        Provider: "jalsatix",
                        AccessToken: authHeader.Value.Item2
                    );
            }

            // Проверяем VK ID токен
            if (await VKIDTokenStorage.IsAuthenticatedAsync())
            {
                token = await VKIDTokenStorage.GetAccessTokenAsync();
                // Expired or empty tokens are skipped, not refreshed, so an expired login reads as
                // unauthenticated here.
                if (!string.IsNullOrEmpty(token) && !await VKIDTokenStorage.IsTokenExpiredAsync())
                {
                    var idToken = await VKIDTokenStorage.GetIdTokenAsync();
                    return new TBankPaymentAuthInfo(
                        Provider: "vkid",
                        AccessToken: token,
                        IdToken: idToken
                    );
                }
            }

            // Проверяем Google токен
            if (await GoogleTokenStorage.IsAuthenticatedAsync())
            {
                token = await GoogleTokenStorage.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(token) && !await GoogleTokenStorage.IsTokenExpiredAsync())
                {
                    var idToken = await GoogleTokenStorage.GetIdTokenAsync();
                    return new TBankPaymentAuthInfo(
                        Provider: "google",
                        AccessToken: token,
                        IdToken: idToken
                    );
                }
            }

            // Проверяем T-Bank ID токен
            if (await TBankTokenStorage.IsAuthenticatedAsync())
            {
                token = await TBankTokenStorage.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(token) && !await TBankTokenStorage.IsTokenExpiredAsync())
                {
                    return new TBankPaymentAuthInfo(
                        Provider: "tbank",
                        AccessToken: token
                    );
                }
            }
        }
        finally
        {
            // Освобождаем семафор
            s_authSemaphore.Release();
        }


        // Reached only after the semaphore is released and no provider returned a token.
        return null; // Пользователь не авторизован ни в одном провайдере
    }

    #endregion
}
