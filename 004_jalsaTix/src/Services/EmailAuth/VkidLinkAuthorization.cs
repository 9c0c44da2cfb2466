/*
 * Turns the VKIDAuthLauncher success and failure events into one awaitable result. Success,
 * failure and cancellation each detach both handlers and call TrySetResult. Whichever happens
 * first decides the result, and later signals are ignored.
 */
using jalsaTix.Services.Auth;
using jalsaTix.Services.VKIDAuth;

namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Вход через VK ID для привязки провайдера: подписывается на события <see cref="VKIDAuthLauncher"/>,
/// запускает авторизацию на главном потоке и ждёт результата. Ошибка или отмена дают <c>null</c>.
/// </summary>
public static class VkidLinkAuthorization
{
    public static async Task<OAuthTokenResponse?> AuthorizeAsync(
        CancellationToken ct = default)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside the
        // launcher's event raise or the cancellation callback.
        var tcs = new TaskCompletionSource<OAuthTokenResponse?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var launcher = new VKIDAuthLauncher();

        void OnCompleted(object? sender, OAuthTokenResponse tokenResponse)
        {
            launcher.AuthorizationCompleted -= OnCompleted;
            launcher.AuthorizationFailed -= OnFailed;
            tcs.TrySetResult(tokenResponse);
        }

        void OnFailed(object? sender, string errorMessage)
        {
            launcher.AuthorizationCompleted -= OnCompleted;
            launcher.AuthorizationFailed -= OnFailed;
            tcs.TrySetResult(null);
        }

        // Handlers are attached before Launch, so an event raised right after launching is not
        // missed.
        launcher.AuthorizationCompleted += OnCompleted;
        launcher.AuthorizationFailed += OnFailed;

        // The registration is disposed when the method returns. After that, cancelling the token
        // no longer touches the launcher.
        using var ctReg = ct.Register(() =>
        {
            launcher.AuthorizationCompleted -= OnCompleted;
            launcher.AuthorizationFailed -= OnFailed;
            tcs.TrySetResult(null);
        });

        // Launch runs on the main thread. The check skips the dispatch when the caller is already
        // there.
        if (MainThread.IsMainThread)
        {
            launcher.Launch();
        }
        else
        {
            await MainThread.InvokeOnMainThreadAsync(launcher.Launch);
        }

        return await tcs.Task;
    }
}
