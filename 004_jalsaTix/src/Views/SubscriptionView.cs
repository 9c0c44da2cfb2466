/*
 * Decides which subscription screen to push modally and drives the billing check behind it.
 * ShowSubscriptionPage shows CurrentSubscriptionPage when a subscription is active and
 * SubscriptionPage otherwise, and uses each page's static IsVisiblePage flag to avoid stacking a
 * duplicate. CheckAndShowSubscription shows the page first and then, when RuStore is installed,
 * either queries purchases or asks for billing to be initialised. The event handlers detach
 * themselves before they act, so each one runs once per attachment.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using jalsaTix.Subscriptions;

namespace jalsaTix.Views;

internal static class SubscriptionView
{
    /// <summary>
    /// Returns true only when a page was actually pushed; a null page or an already visible target
    /// page gives false.
    /// </summary>
    static async Task<bool> ShowSubscriptionPage(Page? page)
    {
        if (page == null)
            return false;
        if (Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
        {
            if (!CurrentSubscriptionPage.IsVisiblePage)
            {
                // The modal push is not animated.
                await page.Navigation.PushModalAsync(new CurrentSubscriptionPage(), false);
                return true;
            }
        }
        else if (!SubscriptionPage.IsVisiblePage)
        {
            await page.Navigation.PushModalAsync(new SubscriptionPage(), false);
            return true;
        }
        return false;
    }

    public static async Task ShowSubscriptionOfferAsync(Page? host)
    {
        if (host == null)     
            return;
        // The host's handlers are attached to the shared singleton's events before the check runs,
        // so a billing-init result raised during the check already reaches the page.
        if (host is ISubscriptionPage subscriptionPage)
        {
            Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += subscriptionPage.OnEventInitBillingRuStoreSuccess;
            Subscriptions.Subscriptions.Instance.EventSubscriptionError += subscriptionPage.OnEventSubscriptionError;
        }
        await CheckAndShowSubscription(host);
    }

    public static async Task CheckAndShowSubscription(Page? page, bool bMustCheck = false)
    {
        if (page == null)
        {
            // Without a page, only initialisation runs, in the background and not awaited; any
            // exception it throws is caught and dropped, so the caller never sees it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Subscriptions.Subscriptions.Instance.InitTALVETECSubscriptionAsync();
                }
                catch (Exception)
                {
                }
            });
            return;
        }
        // The result is ignored, so the billing check below runs even when no page was pushed.
        await ShowSubscriptionPage(page);
        if (Subscriptions.Subscriptions.Instance.IsRuStoreInstalled)
        {
            // bMustCheck forces a new query even when the subscription has already been checked.
            if (bMustCheck || (!Subscriptions.Subscriptions.Instance.IsSubscriptionChecked))
            {
                // If billing is ready, purchases are queried straight away; otherwise a
                // billing-init request is sent for this page.
                if (Subscriptions.Subscriptions.Instance.IsReady())
                    Subscriptions.Subscriptions.Instance.GetPurchaseProduct(page);
                else
                    Subscriptions.Subscriptions.SendEventInitBillingRuStore(page);
            }
        } 
    }

    static void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        // Both handlers are detached before the purchase query starts, so a repeated success or
        // error event does not start a second round.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
        Subscriptions.Subscriptions.UpdateSubscription += OnViewSubscription;
        Subscriptions.Subscriptions.Instance.GetPurchaseProduct(sender);
    }

    private static async void OnViewSubscription(object? sender, System.EventArgs e)
    {
        Subscriptions.Subscriptions.UpdateSubscription -= OnViewSubscription;
        Subscriptions.Subscriptions.Instance.EventSuccess -= OnViewSubscription;
        // A sender that is not a Page only detaches the handlers and shows nothing.
        if (sender is Page page)
            await ShowSubscriptionPage(page);
    }

    private static async void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
        // An error leads to the same display step as an update, so the page shown follows the
        // subscription status as it stands.
        OnViewSubscription(sender, e);
    }
}
