/*
 * Exposes VKIDAuthService through the IOAuthWebFlow interface. Each call is forwarded to the
 * service, and the service's two events are re-raised with the adapter as sender.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.Services.Auth;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Адаптер VKIDAuthService к IOAuthWebFlow.
/// Оборачивает существующий VKIDAuthService, не меняя его внутреннюю логику.
/// </summary>
public sealed class VKIDOAuthFlowAdapter : Auth.IOAuthWebFlow
{
    private readonly VKIDAuthService _service;

    public VKIDOAuthFlowAdapter(VKIDAuthService service)
    {
        ArgumentNullException.ThrowIfNull(service);

        _service = service;
        // The lambdas replace the service as sender, so interface listeners see the adapter. The
        // payload passes through unchanged.
        _service.AuthorizationCompleted += (s, e) => AuthorizationCompleted?.Invoke(this, e);
        _service.AuthorizationFailed += (s, e) => AuthorizationFailed?.Invoke(this, e);
    }

    public string ProviderName => "VK ID";

    public event EventHandler<OAuthTokenResponse>? AuthorizationCompleted;
    public event EventHandler<string>? AuthorizationFailed;

    public string BuildAuthorizationUrl()
        => _service.BuildAuthorizationUrl();

    public bool IsCallbackUri(string uri)
        => _service.IsCallbackUri(uri);

    public Task HandleCallbackAsync(string callbackUri, string errorCodeNotFound, string errorFlowNotStarted)
    {
        // Forwards only the callback URI. Failure messages come from the service's own texts.
        return _service.HandleCallbackAsync(callbackUri);
    }

    public void ResetAuthorizationState()
        => _service.ResetAuthorizationState();
}
