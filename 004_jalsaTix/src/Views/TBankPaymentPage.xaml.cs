/*
 * Runs a hosted payment page for one order in a WebView and settles it as success or cancellation
 * in one of two ways: by catching result redirect URLs before the WebView loads them, or by
 * polling the payment service for the order's status. Polling starts each time the page appears. A
 * success redirect cancels that poll and starts a shorter one. Whichever path finishes first sets
 * a shared handled flag, pops the modal page and raises PaymentSucceeded or PaymentCancelled.
 * Later paths see the flag and stop.
 */
using jalsaTix.Resources;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.TBankPayment;
using jalsaTix.Subscriptions;

namespace jalsaTix.Views;

public partial class TBankPaymentPage : ContentPage
{
    private readonly string _orderId;
    private readonly string _paymentUrl;
    private readonly TBankPaymentService _paymentService;
    /// <summary>
    /// Token source for the running poll. It is replaced on appearing and on a success redirect,
    /// and cancelled when a result is handled or the page disappears.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Set by HandleSuccessAsync or HandleCancelAsync. Later calls to either, and polls that finish
    /// afterwards, return without acting.
    /// </summary>
    private bool _resultHandled;
    /// <summary>
    /// Keeps repeated success redirects from starting more than one post-redirect poll.
    /// </summary>
    private bool _successRedirectHandled;

    public TBankPaymentPage(string orderId, string paymentUrl)
    {
        _orderId = orderId;
        _paymentUrl = paymentUrl;
        _paymentService = new TBankPaymentService();

        InitializeComponent();

        PaymentWebView.Source = new UrlWebViewSource { Url = paymentUrl };
    }

    public event EventHandler? PaymentSucceeded;
    public event EventHandler? PaymentCancelled;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // A fresh token for each appearance, because OnDisappearing cancels, disposes and clears
        // the previous one.
        _pollCts = new CancellationTokenSource();
        _ = StartPollingAsync(_pollCts.Token);
    }

    protected override void OnDisappearing()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        base.OnDisappearing();
    }

    private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        var url = e.Url;

        if (IsPaymentResultUrl(url, "success"))
        {
            // Cancelling stops the WebView from loading the redirect target; the result is handled
            // in the app instead.
            e.Cancel = true;
            _ = HandleSuccessRedirectAsync();
        }
        else if (IsPaymentResultUrl(url, "fail") ||
                 url.StartsWith("jalsatix://payment/cancel", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            _ = HandleCancelAsync();
        }
    }

    private static bool IsPaymentResultUrl(string url, string result)
    {
        if (url.StartsWith($"jalsatix://payment/{result}", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
                   uri.AbsolutePath.Equals($"/payment/tbank/{result}", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        LoadingIndicator.IsRunning = false;
        LoadingIndicator.IsVisible = false;
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await HandleCancelAsync();
    }

    private async Task StartPollingAsync(CancellationToken ct)
    {
        // Without auth info no poll runs, and the page waits for a redirect, the cancel button or
        // the back button.
        var authInfo = await TBankPaymentService.ResolveAuthInfoAsync();
        if (!authInfo.HasValue)
        {
            return;
        }

        // ConfigureAwait(false) lets the rest of the method resume off the UI thread, which is why
        // UI changes below go through MainThread.
        await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        if (ct.IsCancellationRequested)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            StatusPanel.IsVisible = true;
        });

        // 120 attempts at 2000 ms cover about 240 seconds if each attempt waits the full interval.
        var result = await _paymentService.PollPaymentStatusAsync(_orderId, authInfo.Value, MaxPollAttempts, PollIntervalMs, ct);

        // A redirect or user cancel may have settled the order during the poll, so the page must
        // not be handled twice.
        if (ct.IsCancellationRequested || _resultHandled)
        {
            return;
        }

        if (result?.Outcome == "success")
        {
            await HandleSuccessAsync();
        }
        else if (result?.Outcome == "failed")
        {
            await HandleCancelAsync();
        }
        else
        {
            // Any other outcome, including a null result, leaves the page open with a check-later
            // message and a stopped indicator.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                StatusLabel.Text = AppResource.TBankPaymentCheckLater;
                PollingIndicator.IsRunning = false;
            });
        }
    }

    private const int MaxPollAttempts = 120;
    private const int PollIntervalMs = 2000;

    private async Task HandleSuccessRedirectAsync()
    {
        if (_resultHandled || _successRedirectHandled)
        {
            return;
        }

        _successRedirectHandled = true;
        // Cancelling the appearance poll makes it return at its cancellation check, so only this
        // shorter poll decides the result.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        var cts = new CancellationTokenSource();
        _pollCts = cts;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            StatusPanel.IsVisible = true;
            StatusLabel.Text = AppResource.TBankPaymentWaiting;
            PollingIndicator.IsRunning = true;
        });

        var authInfo = await TBankPaymentService.ResolveAuthInfoAsync();
        // 45 attempts at 1500 ms come to about 67.5 seconds.
        var result = authInfo.HasValue
            ? await _paymentService.PollPaymentStatusAsync(_orderId, authInfo.Value, PostRedirectPollAttempts, PostRedirectPollIntervalMs, cts.Token)
            : null;

        if (_resultHandled || cts.IsCancellationRequested)
        {
            return;
        }

        // Only an explicit failure cancels. Success, a null result or missing auth info are all
        // treated as success.
        if (result?.Outcome == "failed")
        {
            await HandleCancelAsync();
        }
        else
        {
            // После редиректа на success в приложении подтверждение может ещё не дойти до сервера;
            // мобильный клиент завершает оплату редиректом, поэтому закрываем страницу и полагаемся на синхронизацию.
            await HandleSuccessAsync();
        }
    }

    private const int PostRedirectPollAttempts = 45;
    private const int PostRedirectPollIntervalMs = 1500;

    private async Task HandleSuccessAsync()
    {
        if (_resultHandled)
        {
            return;
        }

        // The flag is set before the first await, so a call that arrives while the sync runs
        // returns at once.
        _resultHandled = true;
        _pollCts?.Cancel();

        try
        {
            var syncService = new SubscriptionSyncService();
            var status = await syncService.SyncAsync();
            // A second sync runs only when the first finds no subscription yet. Any other status is used as it
            // is.
            if (status == SyncStatus.SubscriptionMustBeChecked)
            {
                status = await syncService.SyncAsync();
            }

            if (status == SyncStatus.SubscriptionMustBeUpdated)
            {
                Subscriptions.Subscriptions.Instance.SendUpdateSubscription(this);
            }
        }
        catch (Exception)
        {
        }

        // This runs even if the sync threw, because those errors are swallowed above. It pops this
        // page's modal stack, or else the main page's, and raises the event after the pop.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                if (Navigation is not null && Navigation.ModalStack?.Count > 0)
                {
                    await Navigation.PopModalAsync(false);
                }
                else if (Application.Current?.MainPage?.Navigation?.ModalStack?.Count > 0)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync(false);
                }
            }
            catch (Exception)
            {
            }

            PaymentSucceeded?.Invoke(this, EventArgs.Empty);
        });
    }

    private async Task HandleCancelAsync()
    {
        if (_resultHandled)
        {
            return;
        }

        _resultHandled = true;
        // The cancelled poll returns at its own check of the token rather than acting on its
        // result.
        _pollCts?.Cancel();

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                if (Navigation is not null && Navigation.ModalStack?.Count > 0)
                {
                    await Navigation.PopModalAsync(false);
                }
                else if (Application.Current?.MainPage?.Navigation?.ModalStack?.Count > 0)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync(false);
                }
            }
            catch (Exception)
            {
            }

            PaymentCancelled?.Invoke(this, EventArgs.Empty);
        });
    }

    protected override bool OnBackButtonPressed()
    {
        _ = HandleCancelAsync();
        // Returning true blocks the default back navigation; HandleCancelAsync pops the page and
        // raises PaymentCancelled instead.
        return true;
    }
}
