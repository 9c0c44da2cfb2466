/*
 * Runs an OAuth sign-in inside a WebView. StartAuthorization loads the URL built by the service,
 * and a redirect to the callback URI is caught either by OnWebViewNavigating or by the app's
 * deep-link event. Either way it is passed to the service's HandleCallbackAsync. The service
 * reports back through its completed and failed events, which the page re-raises to its own
 * subscribers. On success the page closes its modal, and on failure it shows an error panel with a
 * retry. Both callback paths share _callbackHandled, so one redirect is processed at most once per
 * attempt.
 */
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.Services.TBankAuth;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Views;

// T-ID авторизация: страница с WebView для OAuth flow
public partial class TBankAuthPage : ContentPage
{
    /// <summary>
    /// Service events are subscribed in the constructor and again in OnAppearing, and released in
    /// OnDisappearing, so a page shown again still hears token or failure results.
    /// </summary>
    private readonly TBankAuthService _authService;
    /// <summary>
    /// Set before any await on either callback path and cleared only in StartAuthorization, so a
    /// redirect seen by both the WebView and the deep-link event reaches the service once.
    /// </summary>
    private bool _callbackHandled;

    public event EventHandler<OAuthTokenResponse>? AuthorizationCompleted;
    public event EventHandler<string>? AuthorizationFailed;

    public TBankAuthPage(TBankAuthService authService)
    {
        ArgumentNullException.ThrowIfNull(authService);
        NavigationPage.SetHasNavigationBar(this, false);
        _authService = authService;
        _callbackHandled = false;

        InitializeComponent();

        _authService.AuthorizationCompleted += OnAuthorizationCompleted;
        _authService.AuthorizationFailed += OnAuthorizationFailed;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Removing before adding keeps the constructor's subscription from being doubled on first
        // appearance, since removing a handler that isn't attached does nothing.
        _authService.AuthorizationCompleted -= OnAuthorizationCompleted;
        _authService.AuthorizationFailed -= OnAuthorizationFailed;
        _authService.AuthorizationCompleted += OnAuthorizationCompleted;
        _authService.AuthorizationFailed += OnAuthorizationFailed;

        if (Application.Current is App app)
        {
            app.TBankAuthCallbackReceived += OnDeepLinkCallback;
        }

        // Each appearance restarts the flow, which reloads the authorization URL and clears the
        // handled flag.
        StartAuthorization();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        _authService.AuthorizationCompleted -= OnAuthorizationCompleted;
        _authService.AuthorizationFailed -= OnAuthorizationFailed;

        if (Application.Current is App app)
        {
            app.TBankAuthCallbackReceived -= OnDeepLinkCallback;
        }
    }

    private async void OnDeepLinkCallback(object? sender, string callbackUri)
    {
        if (_callbackHandled)
        {
            return;
        }

        // Set synchronously before the await, so a second callback that arrives while this one is
        // running returns at the check above.
        _callbackHandled = true;

        // Marshals the visibility changes onto the main thread, whatever thread raised the app
        // event.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ShowLoading(true);
            AuthWebView.IsVisible = false;

            await _authService.HandleCallbackAsync(callbackUri);
        });
    }

    private void StartAuthorization()
    {
        _callbackHandled = false;
        ErrorLayout.IsVisible = false;
        AuthWebView.IsVisible = true;
        ShowLoading(true);

        var authUrl = _authService.BuildAuthorizationUrl();
        AuthWebView.Source = authUrl;
    }

    private async void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
    {
        // Перехватываем redirect на callback URI
        if (_authService.IsCallbackUri(e.Url))
        {
            // Cancelling stops the WebView from loading the callback URI itself, while the URL is
            // still handed to the service below.
            e.Cancel = true;

            if (_callbackHandled)
            {
                return;
            }

            _callbackHandled = true;
            ShowLoading(true);
            AuthWebView.IsVisible = false;

            await _authService.HandleCallbackAsync(e.Url);
        }
    }

    private void OnWebViewNavigated(object sender, WebNavigatedEventArgs e)
    {
        ShowLoading(false);

        // Once a callback has been taken, a failed navigation does not bring up the error panel,
        // which would replace the loading state of the token exchange.
        if (e.Result != WebNavigationResult.Success && !_callbackHandled)
        {
            ShowError(AppResource.TBankAuthLoadError);
        }
    }

    private async void OnAuthorizationCompleted(object? sender, OAuthTokenResponse tokenResponse)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ShowLoading(false);
            AuthorizationCompleted?.Invoke(this, tokenResponse);
            // The modal is popped only after the page's subscribers have received the tokens.
            await Navigation.PopModalAsync();
        });
    }

    private void OnAuthorizationFailed(object? sender, string errorMessage)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ShowLoading(false);
            ShowError(errorMessage);
            // The page stays open on failure so the Retry button can call StartAuthorization
            // again.
            AuthorizationFailed?.Invoke(this, errorMessage);
        });
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Clears the service's in-progress state before reporting cancellation, so a later attempt
        // starts fresh.
        _authService.ResetAuthorizationState();
        AuthorizationFailed?.Invoke(this, AppResource.TBankAuthCancelled);
        await Navigation.PopModalAsync();
    }

    private void OnRetryClicked(object? sender, EventArgs e)
    {
        StartAuthorization();
    }

    private void ShowLoading(bool isLoading)
    {
        LoadingIndicator.IsRunning = isLoading;
        LoadingIndicator.IsVisible = isLoading;
    }

    private void ShowError(string message)
    {
        // Hides the WebView so only the error panel shows; StartAuthorization reverses both
        // visibilities.
        AuthWebView.IsVisible = false;
        ErrorLayout.IsVisible = true;
        ErrorLabel.Text = message;
    }
}
