/*
 * Runs the sign-in step through VK ID (external launcher or built-in page), Google (system browser
 * plus a deep-link callback raised by App) or a finished email login. IsAuthInProgress disables
 * both login commands while an attempt runs. For VK and Google, received tokens and user data are
 * stored, then SubscriptionSyncService.LoginAsync decides the outcome, and AuthCompleted or
 * AuthFailed is raised on the main thread. On failure the stored tokens are cleared. A watchdog
 * raises VKReturnTimedOut when VK does not return in time, while a Google attempt with no callback
 * is ended silently. The Cleanup methods detach handlers and reset the fields that mark the
 * current attempt.
 */
using System.Windows.Input;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Views;

namespace jalsaTix.ViewModels;

/// <summary>
/// ViewModel экрана авторизации (шаг онбординга).
/// Инкапсулирует начало авторизации, обработку коллбэков и вход через SubscriptionSyncService.
/// </summary>
public class WelcomeAuthViewModel : BaseViewModel
{
    /// <summary>
    /// One flag shared by all sign-in methods; the completion paths reset it on the main thread.
    /// </summary>
    private bool _isAuthInProgress = false;
    /// <summary>
    /// Created lazily on the first VK login and reset to null by CleanupVKAuthState, so its
    /// handlers are attached once per launcher instance.
    /// </summary>
    private VKIDAuthLauncher? _vkAuthLauncher;
    /// <summary>
    /// How long to wait for the app to regain control after launching VK ID before raising
    /// VKReturnTimedOut, and for the Google callback before that sign-in ends.
    /// </summary>
    private static readonly TimeSpan ReturnTimeout = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Identifies the current Google attempt; EndGoogleAuthWithoutCallbackAsync compares against it
    /// to tell whether its own attempt is still the active one.
    /// </summary>
    private OAuthService? _googleAuthService;
    /// <summary>
    /// Non-null while a Google attempt still waits for its deep-link callback; invoking it detaches
    /// OnGoogleDeepLinkCallback from App.
    /// </summary>
    private Action? _unsubscribeGoogleCallback;
    /// <summary>
    /// Cancels the pending VK return timer; it is null when no timer is armed.
    /// </summary>
    private CancellationTokenSource? _vkReturnWatchdogCts;

    public bool IsAuthInProgress
    {
        get => _isAuthInProgress;
        set
        {
            // SetProperty reports true only when the value actually changes, and only then are
            // CanExecuteAuth and both commands' CanExecute re-evaluated so the buttons follow the
            // flag.
            if (SetProperty(ref _isAuthInProgress, value))
            {
                OnPropertyChanged(nameof(CanExecuteAuth));
                ((Command)LoginVKCommand).ChangeCanExecute();
                ((Command)LoginGoogleCommand).ChangeCanExecute();
            }
        }
    }

    public bool CanExecuteAuth => !_isAuthInProgress;

    public ICommand LoginVKCommand { get; }
    public ICommand LoginGoogleCommand { get; }

    /// <summary>Событие, сообщающее о завершении авторизации без ошибки</summary>
    public event EventHandler? AuthCompleted;

    /// <summary>Событие, сообщающее об ошибке</summary>
    public event EventHandler<string>? AuthFailed;

    /// <summary>
    /// Вызывается перед AuthCompleted, если у аккаунта на сервере уже есть пользователь
    /// (<see cref="LoginResult.LinkOffer"/>). Должен вернуть результат после обработки.
    /// </summary>
    public event Func<LoginResult, Task<LoginResult>>? RequestLinkOffer;

    /// <summary>
    /// Возврат в приложение после запуска VK ID не состоялся за <see cref="ReturnTimeout"/>;
    /// ожидание прерывается.
    /// </summary>
    public event EventHandler? VKReturnTimedOut;

    /// <summary>
    /// Cancelling and disposing the previous source first means only the most recently armed timer
    /// can fire.
    /// </summary>
    private void ArmVKReturnWatchdog()
    {
        _vkReturnWatchdogCts?.Cancel();
        _vkReturnWatchdogCts?.Dispose();
        var cts = new CancellationTokenSource();
        _vkReturnWatchdogCts = cts;
        _ = WaitAndRaiseTimeoutAsync(cts.Token);
    }

    /// <summary>
    /// Cancelling makes the pending Task.Delay throw TaskCanceledException, so
    /// WaitAndRaiseTimeoutAsync returns without raising VKReturnTimedOut.
    /// </summary>
    private void DisarmVKReturnWatchdog()
    {
        _vkReturnWatchdogCts?.Cancel();
        _vkReturnWatchdogCts?.Dispose();
        _vkReturnWatchdogCts = null;
    }

    public WelcomeAuthViewModel()
    {
        // Both commands share one predicate, so starting either method disables the other as well.
        LoginVKCommand = new Command(LoginVK, () => CanExecuteAuth);
        LoginGoogleCommand = new Command(LoginGoogle, () => CanExecuteAuth);
    }

    /// <summary>
    /// Завершает вход по email+паролю через SubscriptionSyncService.
    /// </summary>
    public async Task CompleteEmailLoginAsync()
    {
        // An exception is swallowed without raising either event, but finally still re-enables the
        // commands on the main thread.
        IsAuthInProgress = true;
        try
        {
            var syncService = new SubscriptionSyncService();
            var result = await syncService.LoginAsync(true);
            if (result.Status == LoginStatus.Failed)
            {
                AnalyticsService.TrackAuthLoginFailed("email", "server_login_failed");
                await MainThread.InvokeOnMainThreadAsync(() =>
                    AuthFailed?.Invoke(this, AppResource.AuthErrorMessage));
                return;
            }
            AnalyticsService.TrackAuthLoginSuccess("email");
            await MainThread.InvokeOnMainThreadAsync(() =>
                AuthCompleted?.Invoke(this, EventArgs.Empty));
        }
        catch (Exception)
        {
            // Ошибка уже показана диалогом внутри входа; вход не считается успешным.
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => IsAuthInProgress = false);
        }
    }

    private static void TrackMethodSelected(string method) =>
        AnalyticsFunnel.Step("auth_method_selected", new Dictionary<string, string>
        {
            ["method"] = method
        });

    private void LoginVK()
    {
        // Repeats the CanExecute check for calls that bypass the command.
        if (IsAuthInProgress)
        {
            return;
        }

        IsAuthInProgress = true;
        TrackMethodSelected("vk");

        try
        {
            if (_vkAuthLauncher == null)
            {
                _vkAuthLauncher = new VKIDAuthLauncher();
                _vkAuthLauncher.AuthorizationCompleted += OnVKAuthCompleted;
                _vkAuthLauncher.AuthorizationFailed += OnVKAuthFailed;
            }

            // The watchdog is armed only after Launch returns, so a throwing Launch leaves no
            // timer running and the catch below resets state without raising AuthFailed.
            _vkAuthLauncher.Launch();
            ArmVKReturnWatchdog();
        }
        catch (Exception)
        {
            CleanupVKAuthState();
            IsAuthInProgress = false;
        }
    }

    /// <summary>
    /// Tokens are saved and the cached user data refreshed before the server login, because
    /// LoginAsync runs after them. The finally block disarms the watchdog and detaches the launcher
    /// on success as well, so no late timeout follows a finished sign-in.
    /// </summary>
    private async void OnVKAuthCompleted(object? sender, OAuthTokenResponse tokenResponse)
    {
        try
        {
            await VKIDTokenStorage.SaveTokensAsync(tokenResponse);

            await VKIDAuthService.TryUpdateCachedUserDataAsync();

            var syncService = new SubscriptionSyncService();
            // Read before the login, so the link offer is shown only when linking is enabled, the
            // server returned an offer and a RequestLinkOffer handler is subscribed; the handler's
            // result replaces the original.
            var isLinkingEnabled = await EmailAuthAvailability.IsLinkingEnabledAsync();
            var result = await syncService.LoginAsync(true);

            // Сервер нашёл уже существующий аккаунт — спрашиваем пользователя, переходить ли в него.
            if (isLinkingEnabled && result.LinkOffer != null && RequestLinkOffer != null)
                result = await RequestLinkOffer(result);

            // A result still LinkOfferPending after the handler counts as a failure. For example,
            // a declined offer clears the VK tokens and raises AuthFailed just as a Failed status
            // does.
            if (result.Status == LoginStatus.Failed || result.Status == LoginStatus.LinkOfferPending)
            {
                // Вход не подтверждён: чистим токены VKID, чтобы следующий запуск снова повёл на входной экран.
                VKIDTokenStorage.ClearTokens();
                VKIDUserInfoStorage.ClearCachedUserInfo();
                AnalyticsService.TrackAuthLoginFailed("vk", "server_login_failed");
                await MainThread.InvokeOnMainThreadAsync(() =>
                    AuthFailed?.Invoke(this, AppResource.AuthErrorMessage));
                return;
            }

            AnalyticsService.TrackAuthLoginSuccess("vk");

            await MainThread.InvokeOnMainThreadAsync(() =>
                AuthCompleted?.Invoke(this, EventArgs.Empty));
        }
        catch (Exception)
        {
            // Saved tokens are discarded and AuthFailed is raised; the flag is reset in finally.
            VKIDTokenStorage.ClearTokens();
            VKIDUserInfoStorage.ClearCachedUserInfo();
            AnalyticsService.TrackAuthLoginFailed("vk", "token_exchange_failed");
            // Сообщаем пользователю об ошибке входа
            await MainThread.InvokeOnMainThreadAsync(() =>
                AuthFailed?.Invoke(this, AppResource.AuthErrorMessage));
        }
        finally
        {
            CleanupVKAuthState();
            await MainThread.InvokeOnMainThreadAsync(() => IsAuthInProgress = false);
        }
    }

    /// <summary>
    /// Clears the VK tokens and cached user fields, and detaches the launcher on the calling
    /// thread; the flag reset and AuthFailed are posted to the main thread together.
    /// </summary>
    private void OnVKAuthFailed(object? sender, string errorMessage)
    {
        VKIDTokenStorage.ClearTokens();
        VKIDUserInfoStorage.ClearCachedPhotoUrl();
        VKIDUserInfoStorage.ClearCachedName();
        VKIDUserInfoStorage.ClearCachedEmail();
        AnalyticsService.TrackAuthLoginFailed("vk", "auth_flow_failed");
        CleanupVKAuthState();
        MainThread.BeginInvokeOnMainThread(() =>
        {
            IsAuthInProgress = false;
            AuthFailed?.Invoke(this, errorMessage);
        });
    }

    private void CleanupVKAuthState()
    {
        DisarmVKReturnWatchdog();
        if (_vkAuthLauncher != null)
        {
            _vkAuthLauncher.AuthorizationCompleted -= OnVKAuthCompleted;
            _vkAuthLauncher.AuthorizationFailed -= OnVKAuthFailed;
            _vkAuthLauncher = null;
        }
    }

    /// <summary>
    /// Возвращает встроенную страницу авторизации VK ID.
    /// </summary>
    public OAuthAuthPage CreateBuiltInVkidAuthPage()
    {
        // Each call builds a new service and adapter wired to the same completion handlers as the
        // launcher, but sets no progress flag and arms no watchdog. Every error case uses the same
        // generic message.
        var vkAuthService = new VKIDAuthService(new VKIDAuthConfig());
        var flowAdapter = new VKIDOAuthFlowAdapter(vkAuthService);
        flowAdapter.AuthorizationCompleted += OnVKAuthCompleted;
        flowAdapter.AuthorizationFailed += OnVKAuthFailed;

        return new OAuthAuthPage(
            flowAdapter,
            subscribeDeepLink: null,
            errorCodeNotFound: AppResource.AuthErrorMessage,
            errorFlowNotStarted: AppResource.AuthErrorMessage,
            errorLoadError: AppResource.AuthErrorMessage,
            errorCancelled: AppResource.AuthErrorMessage);
    }

    /// <summary>
    /// Each attempt creates a new OAuthService and stores it in the field, and that new instance is
    /// what marks this attempt as the current one.
    /// </summary>
    private async void LoginGoogle()
    {
        if (IsAuthInProgress)
        {
            return;
        }

        IsAuthInProgress = true;
        TrackMethodSelected("google");

        try
        {
            var googleConfig = new GoogleAuthConfig();
            var oauthConfig = googleConfig.ToOAuthConfig();

            _googleAuthService = new OAuthService(oauthConfig);
            _googleAuthService.AuthorizationCompleted += OnGoogleAuthCompleted;
            _googleAuthService.AuthorizationFailed += OnGoogleAuthFailed;

            var authorizationUrl = _googleAuthService.BuildAuthorizationUrl();

            // Any earlier callback subscription is removed first, so OnGoogleDeepLinkCallback is
            // attached to App at most once.
            if (Application.Current is App appWithSpinKit)
            {
                _unsubscribeGoogleCallback?.Invoke();
                appWithSpinKit.GoogleAuthCallbackReceived += OnGoogleDeepLinkCallback;
                _unsubscribeGoogleCallback = () =>
                    appWithSpinKit.GoogleAuthCallbackReceived -= OnGoogleDeepLinkCallback;
            }

            // The timeout starts only after the browser opens and captures this attempt's service,
            // so it cannot end a later attempt.
            await Browser.Default.OpenAsync(new Uri(authorizationUrl), BrowserLaunchMode.SystemPreferred);
            // A browser closed unfinished sends no callback, so the wait for it ends on its own.
            _ = EndGoogleAuthWithoutCallbackAsync(_googleAuthService);
        }
        catch (Exception)
        {
            // A failure to build the URL or open the browser resets state without raising
            // AuthFailed.
            CleanupGoogleAuthState();
            IsAuthInProgress = false;
        }
    }

    /// <summary>
    /// A callback with no active attempt is ignored. Detaching before the await means a second
    /// callback arriving meanwhile is not forwarded. Clearing the unsubscribe action also tells the
    /// timeout that this attempt is no longer waiting.
    /// </summary>
    private async void OnGoogleDeepLinkCallback(object? sender, string callbackUri)
    {
        if (_googleAuthService == null)
        {
            return;
        }

        _unsubscribeGoogleCallback?.Invoke();
        _unsubscribeGoogleCallback = null;

        await _googleAuthService.HandleCallbackAsync(
            callbackUri,
            errorCodeNotFound: AppResource.GoogleAuthCodeNotFound,
            errorFlowNotStarted: AppResource.GoogleAuthFlowNotStarted);
    }

    /// <summary>
    /// Unlike the VK path, there is no link-offer step. A null user info caches null photo, name
    /// and email.
    /// </summary>
    private async void OnGoogleAuthCompleted(object? sender, OAuthTokenResponse tokenResponse)
    {
        try
        {
            await GoogleTokenStorage.SaveTokensAsync(tokenResponse);

            var userInfoService = new GoogleUserInfoService();
            var userInfo = await userInfoService.GetUserInfoAsync(tokenResponse.AccessToken);

            GoogleUserInfoService.CachePhotoUrl(userInfo?.Picture);
            GoogleUserInfoService.CacheName(userInfo?.Name);
            GoogleUserInfoService.CacheEmail(userInfo?.Email);

            var syncService = new SubscriptionSyncService();
            var result = await syncService.LoginAsync(true);

            if (result.Status == LoginStatus.Failed)
            {
                // Вход не подтверждён: чистим токены Google, чтобы следующий запуск снова повёл на входной экран.
                GoogleTokenStorage.ClearTokens();
                GoogleUserInfoService.ClearCachedUserInfo();
                AnalyticsService.TrackAuthLoginFailed("google", "server_login_failed");
                await MainThread.InvokeOnMainThreadAsync(() =>
                    AuthFailed?.Invoke(this, AppResource.AuthErrorMessage));
                return;
            }

            AnalyticsService.TrackAuthLoginSuccess("google");
            await MainThread.InvokeOnMainThreadAsync(() =>
                AuthCompleted?.Invoke(this, EventArgs.Empty));
        }
        catch (Exception)
        {
            GoogleTokenStorage.ClearTokens();
            GoogleUserInfoService.ClearCachedUserInfo();
            AnalyticsService.TrackAuthLoginFailed("google", "token_exchange_failed");
            await MainThread.InvokeOnMainThreadAsync(() =>
                AuthFailed?.Invoke(this, AppResource.AuthErrorMessage));
        }
        finally
        {
            // Detaches the service's handlers whatever the outcome, so a repeated completion from
            // that service is no longer handled.
            CleanupGoogleAuthState();
            await MainThread.InvokeOnMainThreadAsync(() => IsAuthInProgress = false);
        }
    }

    private void OnGoogleAuthFailed(object? sender, string errorMessage)
    {
        GoogleTokenStorage.ClearTokens();
        GoogleUserInfoService.ClearCachedUserInfo();
        AnalyticsService.TrackAuthLoginFailed("google", "auth_flow_failed");
        CleanupGoogleAuthState();
        MainThread.BeginInvokeOnMainThread(() =>
        {
            IsAuthInProgress = false;
            AuthFailed?.Invoke(this, errorMessage);
        });
    }

    private async Task EndGoogleAuthWithoutCallbackAsync(OAuthService service)
    {
        // This delay cannot be cancelled; whether it still applies is decided afterwards by the
        // check on the main thread.
        await Task.Delay(ReturnTimeout);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Ends only this attempt, and only while it still waits: a callback detaches it from
            // the app's event, and a newer attempt replaces the service.
            if (_googleAuthService != service || _unsubscribeGoogleCallback == null)
                return;
            // Re-enables the commands without raising AuthFailed, so a silent timeout shows no
            // error.
            CleanupGoogleAuthState();
            IsAuthInProgress = false;
        });
    }

    private void CleanupGoogleAuthState()
    {
        // Calling it again after a first cleanup finds both fields null and does nothing more.
        _unsubscribeGoogleCallback?.Invoke();
        _unsubscribeGoogleCallback = null;

        if (_googleAuthService != null)
        {
            _googleAuthService.AuthorizationCompleted -= OnGoogleAuthCompleted;
            _googleAuthService.AuthorizationFailed -= OnGoogleAuthFailed;
            _googleAuthService = null;
        }
    }

    private async Task WaitAndRaiseTimeoutAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(ReturnTimeout, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Covers a Disarm that lands after the delay has finished but before execution resumes
        // here.
        if (token.IsCancellationRequested)
            return;

        // The launcher and its handlers stay attached, so a late AuthorizationCompleted is still
        // processed after the timeout.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // The wait is over, so both login commands work again whatever the user answers.
            IsAuthInProgress = false;
            VKReturnTimedOut?.Invoke(this, EventArgs.Empty);
        });
    }
}
