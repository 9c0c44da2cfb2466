using jalsaTix.Services.Auth;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Views;

/// <summary>
/// Страница OAuth 2.0 авторизации.
/// Загружает страницу авторизации во встроенном WebView, перехватывает callback-редирект
/// (в том числе через deep link) и передаёт результат через события.
/// </summary>
public partial class OAuthAuthPage : ContentPage
{
    private readonly IOAuthWebFlow _authService;
    private readonly Func<App, EventHandler<string>, Action>? _subscribeDeepLink;
    private readonly string _errorCodeNotFound;
    private readonly string _errorFlowNotStarted;
    private readonly string _errorLoadError;
    private readonly string _errorCancelled;
    private bool _callbackHandled;
    private Action? _unsubscribeDeepLink;

    /// <summary>
    /// Событие, возникающее при успешном получении токенов.
    /// Аргументы: полученный OAuthTokenResponse.
    /// </summary>
    public event EventHandler<OAuthTokenResponse>? AuthorizationCompleted;

    /// <summary>
    /// Событие, возникающее при ошибке авторизации.
    /// Аргументы: сообщение об ошибке.
    /// </summary>
    public event EventHandler<string>? AuthorizationFailed;

    /// <summary>
    /// Инициализирует страницу OAuth авторизации.
    /// </summary>
    /// <param name="authService">Сервис OAuth-авторизации, который строит адрес авторизации и обрабатывает callback. Не может принимать значение null.</param>
    /// <param name="subscribeDeepLink">Делегат, который нужно подписать, чтобы получать ссылки (необязательно). Может быть нулевым.</param>
    /// <exception cref="ArgumentNullException">Возникает, если параметр authService равен null.</exception>
    // ReSharper disable once TooManyDependencies
    public OAuthAuthPage(IOAuthWebFlow authService, Func<App, EventHandler<string>, Action>? subscribeDeepLink,
        string errorCodeNotFound, string errorFlowNotStarted, string errorLoadError, string errorCancelled)
    {
        ArgumentNullException.ThrowIfNull(authService);

        // The page supplies its own close button, so the navigation bar is hidden.
        NavigationPage.SetHasNavigationBar(this, false);
        
        _authService = authService;
        _subscribeDeepLink = subscribeDeepLink;
        _errorCodeNotFound = errorCodeNotFound;
        _errorFlowNotStarted = errorFlowNotStarted;
        _errorLoadError = errorLoadError;
        _errorCancelled = errorCancelled;
        _callbackHandled = false;

        InitializeComponent();

        Title = authService.ProviderName;

        // Subscribed in the constructor, removed in OnDisappearing and restored in OnAppearing, so a
        // page shown again after disappearing still receives results.
        _authService.AuthorizationCompleted += OnAuthorizationCompleted;
        _authService.AuthorizationFailed += OnAuthorizationFailed;
    }

    /// <summary>
    /// Вызывается, когда страница становится видимой — подписывается на deep link и запускает авторизацию.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Deep-link handling is optional; without the delegate, or when the current application is
        // not App, only WebView redirects are caught.
        if (_subscribeDeepLink is not null)
        {
            if (Application.Current is App app)
            {
                // The returned action is kept so the subscription is removed when the page
                // disappears.
                _unsubscribeDeepLink = _subscribeDeepLink(app, OnDeepLinkCallback);
            }
        }

        // Removing first keeps a single subscription when the constructor already added one.
        _authService.AuthorizationCompleted -= OnAuthorizationCompleted;
        _authService.AuthorizationFailed -= OnAuthorizationFailed;
        _authService.AuthorizationCompleted += OnAuthorizationCompleted;
        _authService.AuthorizationFailed += OnAuthorizationFailed;

        StartAuthorization();
    }

    /// <summary>
    /// Вызывается после того, как текущая страница становится невидимой. Отписывается от событий авторизации.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        _authService.AuthorizationCompleted -= OnAuthorizationCompleted;
        _authService.AuthorizationFailed -= OnAuthorizationFailed;
        // Unsubscribing and nulling the action ensures a later OnDisappearing does not invoke it
        // twice.
        _unsubscribeDeepLink?.Invoke();

        _unsubscribeDeepLink = null;
    }

    /// <summary>
    /// async void because it is an event handler: an exception thrown by HandleCallbackAsync is not
    /// returned to the deep-link source.
    /// </summary>
    private async void OnDeepLinkCallback(object? sender, string callbackUri)
    {
        // The same redirect can arrive both from the WebView and from a deep link; the flag lets
        // only the first one reach HandleCallbackAsync, so the result is handled once.
        if (_callbackHandled) return;
        _callbackHandled = true;

        // Deep-link callbacks may arrive off the UI thread, so WebView and indicator changes are
        // marshalled to the main thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ShowLoading(true);
            AuthWebView.IsVisible = false;

            await _authService.HandleCallbackAsync(callbackUri, _errorCodeNotFound, _errorFlowNotStarted);
        });
    }

    /// <summary>
    /// Инициирует процесс авторизации, загружая страницу с URL авторизации в WebView.
    /// Сбрасывает флаг обработки обратного вызова, скрывает ошибку и отображает индикатор загрузки.
    /// </summary>
    private void StartAuthorization()
    {
        // Retry clears the flag so a fresh redirect from the new attempt is accepted.
        _callbackHandled = false;
        ErrorLayout.IsVisible = false;
        AuthWebView.IsVisible = true;
        ShowLoading(true);

        string authUrl = _authService.BuildAuthorizationUrl();
        AuthWebView.Source = new UrlWebViewSource { Url = authUrl };
    }

    /// <summary>
    /// Обрабатывает событие навигации WebView. Если URI ответа содержит обратный вызов, то он обрабатывает его
    /// и предотвращает дальнейшую навигацию. Если обратный вызов уже был обработан — ничего не делает.
    /// </summary>
    /// <param name="sender">Отправитель события (экземпляр WebView).</param>
    /// <param name="e">Параметры события навигатора, содержащие URI и статус навигации.</param>
    private async void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (_authService.IsCallbackUri(e.Url))
        {
            // Navigation to the callback address is always cancelled, including repeats, so the
            // WebView never tries to load the redirect target itself.
            e.Cancel = true;

            if (_callbackHandled)
            {
                return;
            }

            // The flag is set before the await so a second Navigating event raised during the
            // exchange is ignored.
            _callbackHandled = true;
            ShowLoading(true);
            AuthWebView.IsVisible = false;

            await _authService.HandleCallbackAsync(e.Url, _errorCodeNotFound, _errorFlowNotStarted);
        }
    }

    /// <summary>
    /// Обработчик события навигации WebView. Вызывается после завершения или остановки навигации.
    /// Скрывает индикатор загрузки. Если навигация завершилась ошибкой и обратный вызов ещё не обработан,
    /// отображает сообщение об ошибке загрузки страницы.
    /// </summary>
    /// <param name="sender">Отправитель события (экземпляр WebView).</param>
    /// <param name="e">Параметры события навигации, содержащие результат навигации.</param>
    private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        ShowLoading(false);

        // Cancelling the callback navigation can report a non-success result; the flag keeps that
        // from showing a load error over a running exchange.
        if (e.Result != WebNavigationResult.Success && !_callbackHandled)
        {
            ShowError(_errorLoadError);
        }
    }

    /// <summary>
    /// Обработчик завершения авторизации. Вызывается при успешном обмене кода авторизации на токены.
    /// Шлёт событие AuthorizationCompleted.
    /// </summary>
    /// <param name="sender">Отправитель события (экземпляр IOAuthWebFlow).</param>
    /// <param name="tokenResponse">Полученный ответ с токенами.</param>
    private async void OnAuthorizationCompleted(object? sender, OAuthTokenResponse tokenResponse)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ShowLoading(false);
            // The event is raised before the modal is popped, so subscribers run while the page is
            // still on the stack.
            AuthorizationCompleted?.Invoke(this, tokenResponse);
            await Navigation.PopModalAsync();
        });
    }

    /// <summary>
    /// Обработчик ошибки авторизации. Вызывается при неудачном процессе авторизации.
    /// Отображает ошибку и сообщает о ней через событие AuthorizationFailed.
    /// </summary>
    /// <param name="sender">Отправитель события (экземпляр IOAuthWebFlow).</param>
    /// <param name="errorMessage">Сообщение об ошибке.</param>
    private void OnAuthorizationFailed(object? sender, string errorMessage)
    {
        // Fire-and-forget posting to the main thread; the error view and event happen after this
        // handler returns.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ShowLoading(false);
            ShowError(errorMessage);
            AuthorizationFailed?.Invoke(this, errorMessage);
        });
    }

    /// <summary>
    /// Обработчик нажатия кнопки закрытия. Сбрасывает состояние авторизации, шлёт ошибку об отмене
    /// и закрывает модальную страницу.
    /// </summary>
    /// <param name="sender">Отправитель события (кнопка).</param>
    /// <param name="e">Аргументы события.</param>
    private async void OnCloseClicked(object sender, EventArgs e)
    {
        // Clears the flow state before closing so a later attempt does not see an unfinished one.
        _authService.ResetAuthorizationState();
        // Closing is reported to listeners as a failure with the cancellation message, not as a
        // separate outcome.
        AuthorizationFailed?.Invoke(this, _errorCancelled);
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Обработчик нажатия кнопки «Повторить». Запускает процедуру авторизации заново.
    /// </summary>
    /// <param name="sender">Отправитель события (кнопка).</param>
    /// <param name="e">Аргументы события.</param>
    private void OnRetryClicked(object sender, EventArgs e)
    {
        StartAuthorization();
    }

    /// <summary>
    /// Управляет видимостью и состоянием индикатора загрузки.
    /// </summary>
    /// <param name="isLoading">true — показать индикатор, false — скрыть.</param>
    private void ShowLoading(bool isLoading)
    {
        LoadingIndicator.IsRunning = isLoading;
        LoadingIndicator.IsVisible = isLoading;
    }

    /// <summary>
    /// Отображает сообщение об ошибке. Скрывает WebView и показывает блок с ошибкой.
    /// </summary>
    /// <param name="message">Текст сообщения об ошибке для отображения.</param>
    private void ShowError(string message)
    {
        AuthWebView.IsVisible = false;
        ErrorLayout.IsVisible = true;
        ErrorLabel.Text = message;
    }
}
