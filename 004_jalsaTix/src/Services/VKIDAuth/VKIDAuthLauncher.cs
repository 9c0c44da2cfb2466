/*
 * Drives one VK ID sign-in from the app side. Launch creates a VKIDAuthService if none exists,
 * gets an authorization URL from it, hooks the App's VKIDAuthCallbackReceived deep-link event, and
 * opens the system browser. When the deep link arrives, the hook is removed and the URI is passed
 * to the service. The service's completed and failed events are re-raised through this class's own
 * events. On either outcome Cleanup detaches both subscriptions and drops the service, so the next
 * Launch starts with new PKCE values.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using jalsaTix.Services.Auth;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Лаунчер для авторизации через VK ID (OAuth 2.1 + SDK v2).
/// Открывает браузер с URL авторизации, обрабатывает callback через deep link,
/// обменивает code на токены через VK ID SDK API.
/// </summary>
public sealed class VKIDAuthLauncher
{
    /// <summary>
    /// Null between flows. Cleanup sets it back to null, so each Launch after a finished flow
    /// builds a new service and attaches its handlers again.
    /// </summary>
    private VKIDAuthService? _authService;
    private Action? _unsubscribeCallback;

    public event EventHandler<OAuthTokenResponse>? AuthorizationCompleted;
    public event EventHandler<string>? AuthorizationFailed;

    public async void Launch()
    {
        try
        {
            if (_authService == null)
            {
                var config = new VKIDAuthConfig();
                _authService = new VKIDAuthService(config);
                _authService.AuthorizationCompleted += OnAuthCompleted;
                _authService.AuthorizationFailed += OnAuthFailed;
            }

            var authUrl = _authService.BuildAuthorizationUrl();

            if (Microsoft.Maui.Controls.Application.Current is App app)
            {
                // Removes the hook left by an earlier Launch before adding a new one, so calling
                // Launch twice does not leave two handlers that would both pass the same callback
                // to the service.
                _unsubscribeCallback?.Invoke();
                app.VKIDAuthCallbackReceived += OnDeepLinkCallback;
                _unsubscribeCallback = () => app.VKIDAuthCallbackReceived -= OnDeepLinkCallback;
            }

            await Browser.Default.OpenAsync(new Uri(authUrl));
        }
        catch (Exception ex)
        {
            // A failure before or while opening the browser also tears down the subscriptions, so
            // a later deep link is not handled by a flow that never started.
            Cleanup();
            AuthorizationFailed?.Invoke(this, ex.Message);
        }
    }

    private async void OnDeepLinkCallback(object? sender, string callbackUri)
    {
        // Unhooks before handling, so only one deep link is processed per launch.
        _unsubscribeCallback?.Invoke();
        _unsubscribeCallback = null;

        if (_authService == null)
        {
            AuthorizationFailed?.Invoke(this, "VKID: Авторизация не была запущена");
            return;
        }

        await _authService.HandleCallbackAsync(callbackUri);
    }

    private void OnAuthCompleted(object? sender, OAuthTokenResponse tokenResponse)
    {
        Cleanup();
        AuthorizationCompleted?.Invoke(this, tokenResponse);
    }

    private void OnAuthFailed(object? sender, string errorMessage)
    {
        Cleanup();
        AuthorizationFailed?.Invoke(this, errorMessage);
    }

    private void Cleanup()
    {
        _unsubscribeCallback?.Invoke();
        _unsubscribeCallback = null;

        if (_authService != null)
        {
            _authService.AuthorizationCompleted -= OnAuthCompleted;
            _authService.AuthorizationFailed -= OnAuthFailed;
            _authService = null;
        }
    }
}
