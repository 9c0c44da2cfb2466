/*
 * Describes one OAuth provider's browser sign-in. It builds the authorization URL, recognises and
 * handles the callback, and raises a completed or failed event.
 */
using System.Threading.Tasks;

namespace jalsaTix.Services.Auth;

public interface IOAuthWebFlow
{
    string ProviderName { get; }

    event System.EventHandler<OAuthTokenResponse>? AuthorizationCompleted;

    event System.EventHandler<string>? AuthorizationFailed;

    string BuildAuthorizationUrl();

    bool IsCallbackUri(string uri);

    /// <summary>
    /// The error messages for a missing code and for a flow that never started are supplied by the
    /// caller.
    /// </summary>
    Task HandleCallbackAsync(
        string callbackUri,
        string errorCodeNotFound,
        string errorFlowNotStarted);

    void ResetAuthorizationState();
}
