using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using jalsaTix.ViewModels;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using jalsaTix.Services;
using jalsaTix.Services.TBankPayment;
using jalsaTix.Models;

namespace jalsaTix.Views;

public partial class SubscriptionPage : ContentPage
{
    /// <summary>View is visible — guards duplicate calls on every SizeChanged from MainPage.</summary>
    private static bool s_isVisible;

    public static bool IsVisiblePage => s_isVisible;

    /// <summary>
    /// Closes the SubscriptionPage when it is the top modal page (a completed payment replaces it
    /// with the current-plan page).
    /// </summary>
    public static Task CloseVisiblePageAsync() => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        var navigation = Application.Current?.MainPage?.Navigation;
        if (navigation?.ModalStack?.LastOrDefault() is SubscriptionPage)
        {
            s_isVisible = false;
            await navigation.PopModalAsync(false);
        }
    });

    private SubscriptionsViewModel ViewModel { get; set; }

    private int _lastItemsCount;

    // ── Public entry point (called by MainPage.LoadSubscriptions) ────────

    /// <summary>
    /// Navigates to this SubscriptionPage as a modal overlay above MainPage.
    /// The SubscriptionsViewModel is cached at service level and reused on re-open.
    /// username/password parameters kept for API compatibility (credentials no longer required).
    /// </summary>
    public static async Task<bool> InsertToPage(
        Page mainPage,
        string username = "",
        string password = "",
        Window? window = null,
        bool isVisible = false)
    {
        // Returns false instead of throwing when the push fails, so the caller has to check the
        // result.
        try
        {
            // The flag is static and shared by every instance, so setting it here also affects any
            // SubscriptionPage already on the modal stack.
            s_isVisible = true;

            var page = new SubscriptionPage();

            window ??= Application.Current?.MainPage?.Window;

            // Both branches push the same way; the window lookup only changes which log line is
            // written.
            if (window != null)
            {
                await mainPage.Navigation.PushModalAsync(page, animated: true);
                System.Diagnostics.Debug.WriteLine("[SubscriptionPage.InsertToPage] Pushed as modal");
            }
            else
            {
                await mainPage.Navigation.PushModalAsync(page, animated: true);
                System.Diagnostics.Debug.WriteLine("[SubscriptionPage.InsertToPage] Pushed as modal (by navigation)");
            }

            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage.InsertToPage] error: {ex.Message}");
            return false;
        }
    }

    // ── Page ──────────────────────────────────────────────────────────────

    // The constructor is SubscriptionPage.xaml.cs's (the fuller one); OnAppearing below takes
    // the cached view model from SubscriptionService.

    // ── Event handlers ────────────────────────────────────────────────────

    private async void OnDismissClicked(object? sender, EventArgs e)
    {
        try
        {
            s_isVisible = false;

            // Clear the modal/error message when user dismisses the page.
            ViewModel.HasError = false;

            // The flag is cleared before the pop so that the layout pass during dismissal does not
            // queue a second pop.
            await Navigation.PopModalAsync(animated: false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] dismiss error: {ex.Message}");
        }
    }

    private async void OnRetryClicked(object? sender, EventArgs e)
    {
        System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] OnRetryClicked fired, RetryLoadCommand={ViewModel.RetryLoadCommand != null}, CanExecute={ViewModel.RetryLoadCommand?.CanExecute(null)}");
        try
        {
            // If a Retry command is wired on the VM, use that.  Otherwise rebuild
            // everything from scratch — same as a fresh page open.
            var cmd = ViewModel.RetryLoadCommand;
            // The command path returns right away and leaves _lastItemsCount unchanged, so
            // OnAppearing will still rebind the next time it runs.
            if (cmd != null && cmd.CanExecute(null))
            {
                System.Diagnostics.Debug.WriteLine("[SubscriptionPage] OnRetryClicked — executing RetryLoadCommand");
                cmd.Execute(null);
                return;
            }

            System.Diagnostics.Debug.WriteLine("[SubscriptionPage] OnRetryClicked — rebuilding via full load");
            // Service → VM → page, then load — mirrors what the command does but via the service.
            var svc = SubscriptionService.Instance;
            await svc.GetSubscriptionsAsync();
            // The ViewModel property and BindingContext are both switched to the service's instance,
            // so the count read below comes from that instance.
            ViewModel = svc.ViewModel!;
            BindingContext = ViewModel;
            _lastItemsCount = ViewModel.ListSubscriptions?.Count ?? 0;
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] OnRetryClicked complete — {(_lastItemsCount == 0 ? "no subscriptions" : $"{_lastItemsCount} subscription(s) available")}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] retry error: {ex.Message}");
        }
    }

    private async void OnSubscribeClicked(object? sender, EventArgs e)
    {
        try
        {
            await TBankPaymentHelper.StartTBankSubscriptionAsync(Navigation, ViewModel.SelectedSubscription?.ProductId, this);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] subscribe error: {ex.Message}");
        }
    }


    // ── Lifecycle ─────────────────────────────────────────────────────────

    /// <summary>
    /// SizeChanged is fired on every layout pass — passes while the page is shown do nothing.
    /// Uses static s_isVisible flag as a visibility guard; a pass after it was cleared closes
    /// the page, and only while it is the top modal page.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // Layout passes while s_isVisible is set (the page is shown) return here.
        if (s_isVisible)
            return;

        System.Diagnostics.Debug.WriteLine("[SubscriptionPage] OnSizeAllocated → set Visible=false");
        s_isVisible = false;

        try
        {
            // The pop is posted rather than awaited because OnSizeAllocated is synchronous and
            // runs mid-layout; the result task is discarded, so failures inside only reach the
            // empty catch below.
            _ = MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var navigation = Application.Current?.MainPage?.Navigation;
                    // Pops only when a SubscriptionPage is the top modal, so a page pushed above
                    // it is never removed by this handler.
                    if (navigation?.ModalStack?.LastOrDefault() is SubscriptionPage)
                    {
                        s_isVisible = false;
                        await navigation.PopModalAsync(false);
                    }
                }
                catch
                {
                }
            });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] dismiss error: {ex.Message}");
        }
    }

    /// <summary>
    /// OnAppearing fires every time the page is shown again.
    /// The _lastItemsCount guard prevents redundant rebuilds if OnAppearing was already
    /// invoked while the page was already on top.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        System.Diagnostics.Debug.WriteLine("[SubscriptionPage] OnAppearing");

        // A count above zero skips the rebind, so a page that already showed items keeps its
        // current view model even if the service has since replaced it.
        if (_lastItemsCount > 0)
            return; // already have items — no rebuild needed

            // Only rebuild if we truly have no items — avoids redundant work when
            // OnAppearing fires multiple times while the page stays on top.
            ViewModel = SubscriptionService.Instance.ViewModel!;
            BindingContext = ViewModel;
            _lastItemsCount = ViewModel.ListSubscriptions?.Count ?? 0;
            System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] OnAppearing — rebuild, items={_lastItemsCount}");

        // Re-arms the size guard on every appearance, including after returning from a page pushed
        // above this one.
        s_isVisible = true;
    }

    /// <summary>
    /// OnDisappearing only clears the visibility flag — OnDismissClicked and
    /// OnSubscriptionItemTapped handle the explicit PopModalAsync.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        s_isVisible = false;
    }

    private async void OnSubscriptionItemTapped(object? sender, EventArgs e)
    {
        // Taps from any sender other than a Grid bound to a SubscriptionItems are ignored.
        if (sender is not Grid grid || grid.BindingContext is not SubscriptionItems item)
            return;

        System.Diagnostics.Debug.WriteLine($"[SubscriptionPage] tapped subscription ProductId={item.ProductId}");
        // The selection has to be set before the purchase runs, because it is made for
        // SelectedSubscription.
        ViewModel.SelectedSubscription = item;
        // Unlike OnSubscribeClicked, this call has no try/catch, so an exception escapes the async
        // void handler.
        await TBankPaymentHelper.StartTBankSubscriptionAsync(Navigation, ViewModel.SelectedSubscription?.ProductId, this);
    }
}
