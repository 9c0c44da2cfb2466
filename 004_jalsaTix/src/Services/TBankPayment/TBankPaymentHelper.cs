using System.Text.Json;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.TBankAuth;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Services.GoogleAuth;

namespace jalsaTix.Services.TBankPayment;

/// <summary>
/// Вспомогательный класс для запуска оплаты подписки через T-Bank.
/// Инкапсулирует работу с попапами и навигацией.
/// </summary>
public static class TBankPaymentHelper
{
    /// <summary>
    /// Запускает процесс оплаты подписки через T-Bank.
    /// </summary>
    /// <param name="navigation">Объект навигации</param>
    /// <param name="subscriptionId">ID подписки (если не указано, берётся из Subscriptions)</param>
    public static async Task StartTBankSubscriptionAsync(
        INavigation? navigation = null,
        string? subscriptionId = null,
        Page? callingPage = null,
        Action? onSuccess = null,
        Action? onCancelled = null)
    {
        // Помечаем весь платёжный сценарий как активный.
        using var paymentActivity = PaymentActivityTracker.Begin();

        // Определяем страницу-хост, от которой мы покажем попапы И окно оплаты.
        Page? targetPage = callingPage ?? GetVisiblePage();

        // Если subscriptionId не указан, берём промо-подписку из Subscriptions
        if (string.IsNullOrEmpty(subscriptionId))
        {
            // Only used when the caller passed null or empty; an empty promo id falls through to
            // the error popup below.
            subscriptionId = jalsaTix.Subscriptions.Subscriptions.Instance.GetPromoSubscriptionId();
        }

        // Checked before the host page, so a missing plan still cancels even with no page to show
        // the alert on.
        if (string.IsNullOrEmpty(subscriptionId))
        {
            var alert = new Views.MessagePopup(
                AppResource.TBankPaymentErrorTitle,
                AppResource.TBankPaymentSelectPlan,
                Views.MessagePopup.MessageType.Error);

            if (targetPage != null)
            {
                targetPage.ShowPopup(alert);
            }

            onCancelled?.Invoke();
            return;
        }

        // Popups and the payment window both need a host page, so without one the scenario ends as
        // cancelled.
        if (targetPage == null)
        {
            // Страницы-хоста нет — показать попапы невозможен, прерываем сценарий.
            onCancelled?.Invoke();
            return;
        }

        // Пользователь не авторизован — передаём покупку в SubscriptionsViewModel,
        // который сам проведёт гостя через вход.
        if (!await jalsaTix.Services.Auth.AuthState.IsAuthenticatedAsync())
        {
            // Guest path returns without invoking onSuccess or onCancelled; the view model owns
            // the rest of the flow.
            var vmGuest = new ViewModels.SubscriptionsViewModel();
            await vmGuest.ProcessSubscriptionPurchaseAsync(subscriptionId, false, targetPage);
            return;
        }

        // Пользователь авторизован — показываем попап согласия на автопродление.
        {
            // Получаем цену подписки для попапа-согласия.
            string? priceDescription = ResolvePriceDescription(subscriptionId);

            var consentPopup = new Views.Subscription.PopupAutoRenewConsent(priceDescription);
            // Awaiting the popup is required: WasCancelled and IsAccepted are read only after it
            // closes.
            await targetPage.ShowPopupAsync(consentPopup);

            // Если попап закрыт как «Отмена» — не покупаем.
            if (consentPopup.WasCancelled)
            {
                onCancelled?.Invoke();
                return;
            }

            // Cancel aborts, but declining auto-renew still buys, just with autoRenew false.
            bool autoRenewChosen = consentPopup.IsAccepted;

            var vmSubscribe = new ViewModels.SubscriptionsViewModel();
            // onSuccess is never invoked in this method, whatever the purchase outcome.
            await vmSubscribe.ProcessSubscriptionPurchaseAsync(subscriptionId, autoRenewChosen, targetPage);

            return;
        }
    }

    /// <summary>
    /// Доигрывает платёжный сценарий после авторизации, прерванный
    /// необходимостью сначала войти в аккаунт. Читает отложенное намерение
    /// покупки, очищает его и либо сообщает об уже активной подписке,
    /// либо запускает стандартный сценарий оплаты T-Bank.
    /// Если намерения нет — ничего не делает.
    /// </summary>
    public static async Task ResumePendingPurchaseAfterAuthAsync(Page? page, SubscriptionSync.SyncStatus syncStatus)
    {
        using var paymentActivity = PaymentActivityTracker.Begin();

        // Resolved from the MAUI service container at call time; if the app has no handler yet,
        // intent is null and nothing happens.
        var pendingService = Application.Current?.Handler?.MauiContext?
            .Services.GetService<Subscriptions.IPendingSubscriptionService>();

        var intent = pendingService?.GetIntent();
        if (intent == null) return;  // ничего не оставлено — обычный заход

        // Сразу очищаем — иначе при повторном появлении страницы
        // диалог мог бы открыться дважды.
        pendingService!.ClearIntent();

        // The intent is already cleared here, so every early return below drops the pending
        // purchase for good.
        if (page == null) page = GetVisiblePage();
        if (page == null)
        {
            return;
        }

        // Без авторизации продолжать покупку нельзя.
        if (syncStatus == SubscriptionSync.SyncStatus.NotAuthenticated) return;

        // Если у пользователя уже есть активная подписка,
        // показываем PopupAlreadyHasSubscription вместо повторного запуска оплаты.
        var subscriptions = jalsaTix.Subscriptions.Subscriptions.Instance;
        // An active paid subscription wins over the stored intent, so the user is never charged
        // twice.
        bool isPaidActive = subscriptions.IsSubscriptionActive();

        if (isPaidActive)
        {
            var alreadyPopup = new Views.Subscription.PopupAlreadyHasSubscription(
                subscriptions.CurrentSubscriptionName,
                subscriptions.CurrentExpiresAt);
            await page.ShowPopupAsync(alreadyPopup);
            return;
        }

        // Повторно вызываем StartTBankSubscriptionAsync: пользователь уже вошёл,
        // поэтому сценарий сразу перейдёт к диалогу подключения.
        await StartTBankSubscriptionAsync(subscriptionId: intent.ProductId, callingPage: page);
    }

    /// <summary>
    /// Walks from the top modal page down through navigation and tab containers to the page the
    /// user actually sees, e.g. modal NavigationPage → TabbedPage → current tab page.
    /// </summary>
    private static Page? GetVisiblePage()
    {
        var root = Application.Current?.MainPage;
        var activePage = root?.Navigation?.ModalStack?.LastOrDefault()
                         ?? root;

        // Loops because containers can nest; it stops at the first page that is neither container
        // or has no current page.
        while (true)
        {
            if (activePage is NavigationPage navigationPage && navigationPage.CurrentPage != null)
            {
                activePage = navigationPage.CurrentPage;
                continue;
            }

            if (activePage is TabbedPage tabbedPage && tabbedPage.CurrentPage != null)
            {
                activePage = tabbedPage.CurrentPage;
                continue;
            }

            break;
        }

        return activePage;
    }

    /// <summary>
    /// Returns null on any failure or empty price, so the consent popup always opens, just without
    /// a price.
    /// </summary>
    private static string? ResolvePriceDescription(string subscriptionId)
    {
        try
        {
            var vm = new ViewModels.SubscriptionsViewModel();
            var item = vm.GetSubscriptionItemsByProductId(subscriptionId);
            return !string.IsNullOrEmpty(item?.Price) ? item.Price : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
