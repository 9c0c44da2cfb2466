/*
 * Drives a subscription purchase screen: it shows a cached catalog at once, refreshes it from the
 * server, groups plans by device limit, and runs the payment flow. The constructor fills
 * m_allSubscriptions from the cached catalog, then starts a background refresh that replaces it.
 * BuildDeviceGroups derives the picker groups from that full list, GetStartDeviceGroup picks the
 * highlighted group, and ApplyDeviceGroupFilter copies matching plans into ListSubscriptions and
 * selects one. ProcessSubscriptionPurchaseAsync requires sign-in first, then starts a
 * TBankPaymentService payment, asks for a receipt e-mail if the server wants one, opens the
 * payment form, and polls for the result in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.TBankPayment;
using jalsaTix.Subscriptions;
using jalsaTix.Views;
using jalsaTix.Views.Subscription;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace jalsaTix.ViewModels;

public class SubscriptionsViewModel : BaseViewModel
{
    /// <summary>
    /// Backing fields; m_selectedDeviceGroup is sometimes assigned directly, skipping the setter,
    /// so the filter runs only once with the final group.
    /// </summary>
    private bool m_isLoading;
    private bool m_hasError;
    private SubscriptionItems m_selectedSubscription;
    private SubscriptionDeviceGroup m_selectedDeviceGroup;
    /// <summary>
    /// Device limit preferred when no earlier picker choice survives a catalog rebuild.
    /// </summary>
    private const int DefaultMaxDevices = 3;

    /// <summary>
    /// Полный список подписок (с сервера, кэш + свежие данные).
    /// Фильтрация по выбранному классу устройств выполняется локально для мгновенного UX.
    /// </summary>
    private readonly List<SubscriptionItems> m_allSubscriptions = new List<SubscriptionItems>();

    /// <summary>
    /// Filtered view bound to the UI; it holds only the m_allSubscriptions items that match the
    /// selected device group, plus every unlimited (0) item.
    /// </summary>
    public ObservableCollection<SubscriptionItems> ListSubscriptions { get; }

    /// <summary>
    /// Группы устройств, доступные в текущем каталоге. Используем порог UX: показываем
    /// picker только при наличии хотя бы двух групп — иначе блок «Выбор устройств»
    /// визуально дублировал бы одну цену и одну кнопку.
    /// </summary>
    public ObservableCollection<SubscriptionDeviceGroup> DeviceGroups { get; } = new ObservableCollection<SubscriptionDeviceGroup>();

    /// <summary>
    /// A single group would only repeat one price, so the picker needs at least two; with groups
    /// {3} this is false, with {1, 3} true.
    /// </summary>
    public bool HasDeviceGroups => DeviceGroups.Count > 1;

    public bool IsLoading
    {
        get
        {
            return m_isLoading;
        }
        set
        {
            // SetProperty returns true only on a real change, so dependent flags are raised only
            // then.
            if (SetProperty(ref m_isLoading, value))
            {
                OnPropertyChanged(nameof(ShowLoadingBlock));
                OnPropertyChanged(nameof(CanSubscribe));
            }
        }
    }

    public bool HasError
    {
        get
        {
            return m_hasError;
        }
        set
        {
            if (SetProperty(ref m_hasError, value))
            {
                OnPropertyChanged(nameof(ShowLoadingBlock));
            }
        }
    }

    /// <summary>
    /// Derived from the collection count, so it never notifies by itself; every method that changes
    /// ListSubscriptions raises HasSubscriptions explicitly.
    /// </summary>
    public bool HasSubscriptions => ListSubscriptions.Count > 0;

    public bool ShowLoadingBlock => IsLoading == true && HasSubscriptions == false;

    /// <summary>
    /// Subscribing needs a finished load and a selected plan with a non-empty ProductId; the
    /// placeholder item chosen for an empty filter result only passes if it carries a ProductId.
    /// </summary>
    public bool CanSubscribe => IsLoading == false && SelectedSubscription != null && string.IsNullOrEmpty(SelectedSubscription.ProductId) == false;

    public Command RetryLoadCommand { get; }

    public SubscriptionItems SelectedSubscription
    {
        get
        {
            return m_selectedSubscription;
        }
        set
        {
            // Any new selection, including the temporary null set during filtering, refreshes
            // CanSubscribe.
            if (SetProperty(ref m_selectedSubscription, value))
            {
                OnPropertyChanged(nameof(CanSubscribe));
            }
        }
    }

    /// <summary>Ручной выбор групп устройств через picker. Перестраивает список подписок под выбранный класс.</summary>
    public SubscriptionDeviceGroup SelectedDeviceGroup
    {
        get => m_selectedDeviceGroup;
        set
        {
            // Reapplies the filter with the current plan as the preference, so switching groups
            // keeps that plan if it also belongs to the new group.
            if (SetProperty(ref m_selectedDeviceGroup, value))
            {
                ApplyDeviceGroupFilter(SelectedSubscription);
            }
        }
    }

    /// <summary>Команда для picker по тапу. Подсвечивает выбранную группу и фильтрует список подписок.</summary>
    public Command<SubscriptionDeviceGroup> SelectDeviceGroupCommand { get; }

    public SubscriptionsViewModel() : base()
    {
        // Tap handler for the picker; it goes through the property setter so the list is filtered
        // again.
        SelectDeviceGroupCommand = new Command<SubscriptionDeviceGroup>(group =>
        {
            SelectedDeviceGroup = group;
        });

        RetryLoadCommand = new Command(async () =>
        {
            await LoadSubscriptionsAsync();
        });

        ListSubscriptions = new ObservableCollection<SubscriptionItems>();
        // Мгновенный вывод последнего известного списка,
        // затем обновляем данные с сервера.
        LoadSubscriptionsFromCache();
        // The refresh runs in the background and is not awaited; it only shows the loading block
        // when the cache produced nothing.
        _ = LoadSubscriptionsAsync();
    }

    /// <summary>
    /// Мгновенно отображает последний известный список подписок.
    /// После чего LoadSubscriptionsAsync подменяет данные свежим ответом сервера.
    /// Возвращает true, если список получилось вывести без стартовой загрузки.
    /// </summary>
    private bool LoadSubscriptionsFromCache()
    {
        try
        {
            // Builds a list only when the singleton catalog already holds entries; otherwise it
            // returns false and the background load handles the first display.
            if (Subscriptions.Subscriptions.Instance?.ListSubscriptions != null && Subscriptions.Subscriptions.Instance.ListSubscriptions.Count > 0)
            {
                var buffer = new ObservableCollection<SubscriptionItems>();
                // InitListSubscriptions appends to the new buffer, so the full list is swapped
                // only when the cache produced at least one entry.
                SubscriptionItems defaultSubscription = InitListSubscriptions(buffer);
                if (buffer.Count > 0)
                {
                    m_allSubscriptions.Clear();
                    m_allSubscriptions.AddRange(buffer);
                    BuildDeviceGroups();
                    // На старте подбираем начальную группу устройств.
                    m_selectedDeviceGroup = GetStartDeviceGroup(null, defaultSubscription);
                    OnPropertyChanged(nameof(SelectedDeviceGroup));
                    ApplyDeviceGroupFilter(defaultSubscription);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Any cache error is swallowed, so construction still goes on to the server load.
            _ = ex;
        }
        return false;
    }

    public async Task LoadSubscriptionsAsync()
    {
        // Если кэш уже отрисовал список, фоновое обновление не показывает экран загрузки.
        // Флаг IsLoading нужен только для первого старта, когда отображать нечего.
        if (m_allSubscriptions.Count == 0)
        {
            IsLoading = true;
            HasError = false;
        }
        try
        {
            // Загружаем список продуктов-подписок
            await Subscriptions.Subscriptions.Instance.InitTALVETECSubscriptionAsync();

            // The catalog is awaited off the UI thread, but the bound collections and flags are
            // changed on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ObservableCollection<SubscriptionItems> buffer = new ObservableCollection<SubscriptionItems>();

                // Инициализируем листинг подписок. В общий буфер попадают все подписки (включая MaxDevices = 0).
                SubscriptionItems defaultSubscription = InitListSubscriptions(buffer);

                if (buffer.Count > 0)
                {
                    // Captured before BuildDeviceGroups replaces the group objects; the old
                    // reference would not match a new group, so the choice is carried over by its
                    // MaxDevices value.
                    int? previousMaxDevices = m_selectedDeviceGroup?.MaxDevices;

                    m_allSubscriptions.Clear();
                    m_allSubscriptions.AddRange(buffer);
                    BuildDeviceGroups();

                    // Выбираем группу до первого ApplyDeviceGroupFilter, чтобы список собирался
                    // один раз уже по финальной группе, без промежуточного вывода лишних планов.
                    m_selectedDeviceGroup = GetStartDeviceGroup(previousMaxDevices, defaultSubscription);
                    OnPropertyChanged(nameof(SelectedDeviceGroup));
                    ApplyDeviceGroupFilter(defaultSubscription);
                    HasError = false;
                }
                else if (m_allSubscriptions.Count == 0)
                {
                    // Пустой список при отсутствии кэша считаем ошибкой загрузки.
                    HasError = true;
                }
            });
        }
        catch (Exception ex)
        {
            _ = ex;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // As with an empty answer, a failed refresh leaves cached data visible and flags
                // an error only on an empty screen.
                if (m_allSubscriptions.Count == 0)
                {
                    HasError = true;
                }
            });
        }
        finally
        {
            // Runs after success and failure alike, so the loading block always closes and the
            // derived flags are recalculated.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsLoading = false;
                OnPropertyChanged(nameof(HasSubscriptions));
                OnPropertyChanged(nameof(ShowLoadingBlock));
                OnPropertyChanged(nameof(CanSubscribe));
            });
        }
    }

    /// <summary>
    /// Решает, какую группу устройств подсветить при первом появлении списка:
    /// 1) групка с тем же MaxDevices, что и ранее выбранная — сохраняет UX пользовательского picker'а;
    /// 2) иначе — 3 устройства по умолчанию;
    /// 3) иначе — класс подписки по умолчанию из текущего каталога;
    /// 4) fallback — первая доступная группа.
    /// </summary>
    private SubscriptionDeviceGroup GetStartDeviceGroup(int? previousMaxDevices, SubscriptionItems defaultSubscription)
    {
        // Example: previous limit 5, groups {1, 2, 5} keeps 5; with no previous limit, limit 3 is
        // missing, and the default plan's limit 2 selects group 2; a default plan with limit 0
        // never matches, since no group has 0, so the first group is used.
        SubscriptionDeviceGroup preferred = previousMaxDevices.HasValue
            ? DeviceGroups.FirstOrDefault(g => g.MaxDevices == previousMaxDevices.Value)
            : null;

        return preferred
               ?? DeviceGroups.FirstOrDefault(g => g.MaxDevices == DefaultMaxDevices)
               ?? DeviceGroups.FirstOrDefault(g => g.MaxDevices == defaultSubscription.MaxDevices)
               ?? DeviceGroups.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the picker from m_allSubscriptions; example: limits {0, 5, 3, 3} give groups 3 and
    /// 5 in ascending order.
    /// </summary>
    private void BuildDeviceGroups()
    {
        DeviceGroups.Clear();
        foreach (int max in m_allSubscriptions
            .Select(x => x.MaxDevices)
            .Where(x => x > 0)          // группы безлимитные (0) не выводим в picker
            .Distinct()
            .OrderBy(x => x))
        {
            DeviceGroups.Add(new SubscriptionDeviceGroup(max));
        }

        // The groups collection was just rebuilt, so picker visibility is raised here.
        OnPropertyChanged(nameof(HasDeviceGroups));
    }

    /// <summary>
    /// Заполняет ListSubscriptions только подписками, чей MaxDevices совпадает с выбранной группой,
    /// сохраняя выбор (если такой продукт в новой выборке есть) или берёт первый.
    /// </summary>
    private void ApplyDeviceGroupFilter(SubscriptionItems preferred)
    {
        // Reads the field rather than a parameter, so callers set the group first, as both load
        // paths do.
        SubscriptionDeviceGroup group = m_selectedDeviceGroup;

        foreach (SubscriptionDeviceGroup g in DeviceGroups)
        {
            // Compares references, so only a group object taken from the current DeviceGroups is
            // highlighted.
            g.IsSelected = ReferenceEquals(g, group);
        }

        // The selection is cleared before the list is emptied, so it never points at an item that
        // is no longer shown.
        SelectedSubscription = null;
        ListSubscriptions.Clear();

        foreach (SubscriptionItems item in m_allSubscriptions)
        {
            // 0 = безлимит, показывается во всех группах.
            if (group == null || item.MaxDevices == 0 || item.MaxDevices == group.MaxDevices)
            {
                ListSubscriptions.Add(item);
            }
        }

        // Keeps the preferred plan when it survived the filter, else takes the first visible plan;
        // an empty result gets a blank placeholder, so SelectedSubscription is never left null
        // here.
        SelectedSubscription = preferred != null && ListSubscriptions.Contains(preferred)
            ? preferred
            : (ListSubscriptions.FirstOrDefault() ?? new SubscriptionItems());

        OnPropertyChanged(nameof(HasSubscriptions));
        OnPropertyChanged(nameof(ShowLoadingBlock));
        OnPropertyChanged(nameof(CanSubscribe));
    }

    /// <summary>
    /// Searches the full list, not the filtered view, so plans hidden by the device group are found
    /// too; the first exact ProductId match wins, and no match gives null.
    /// </summary>
    public SubscriptionItems GetSubscriptionItemsByProductId(string productId)
    {
        foreach (SubscriptionItems subscriptionItem in m_allSubscriptions)
        {
            if (subscriptionItem.ProductId == productId)
            {
                return subscriptionItem;
            }
        }

        return null;
    }

    /// <summary>
    /// Starts a purchase through the singleton's PurchaseProduct, not the payment service; with
    /// nothing selected, or a selection without an id, it returns without tracking anything.
    /// </summary>
    public async void Subscribe(object sender)
    {
        string productId = SelectedSubscription?.ProductId;
        if (productId == null)
        {
            return;
        }

        TrackPayment("payment_started", "rustore", productId);
        Subscriptions.Subscriptions.Instance.PurchaseProduct(productId, sender);
    }

    /// <summary>
    /// Sends one analytics step; an empty sku is reported as "unknown", and the optional extra pair
    /// is written last, so it overwrites provider or sku if it uses the same key.
    /// </summary>
    private static void TrackPayment(string eventName, string provider, string sku,
        (string Key, string Value)? extra = null)
    {
        var props = new Dictionary<string, string>
        {
            ["provider"] = provider,
            ["sku"] = string.IsNullOrEmpty(sku) ? "unknown" : sku,
        };
        if (extra.HasValue)
        {
            props[extra.Value.Key] = extra.Value.Value;
        }

        AnalyticsFunnel.Step(eventName, props);
    }

    public bool IsAutoRenewAccepted { get; set; }

    /// <summary>
    /// An explicit id takes priority over the current selection; a missing id or missing payment
    /// credentials give a failed result without any network call.
    /// </summary>
    public async Task<TBankInitPaymentResult> SubscribeTBankAsync(string subscriptionId, bool autoRenew, string customerEmail = null)
    {
        string productId = subscriptionId ?? SelectedSubscription?.ProductId;
        if (string.IsNullOrEmpty(productId))
            return new TBankInitPaymentResult { Success = false };

        // The plan family is inferred from the product id text; see DetermineSubscriptionType.
        string subscriptionType = DetermineSubscriptionType(productId);

        TBankPaymentAuthInfo? authInfo = await TBankPaymentService.ResolveAuthInfoAsync();
        if (authInfo == null)
            return new TBankInitPaymentResult { Success = false };

        // A new service instance is created for each call; only the auth info is resolved before
        // it.
        TBankPaymentService paymentService = new TBankPaymentService();

        TBankInitPaymentResult result = await paymentService.InitPaymentAsync(
            productId,
            subscriptionType,
            authInfo.Value,
            autoRenew,
            autoRenew ? "1.0" : null,
            customerEmail
        );

        return result;
    }

    /// <summary>
    /// Единый поток оплаты подписки:
    /// сначала обязательный вход (иначе оплата привяжется к чужому аккаунту) — затем T-Bank.
    /// </summary>
    public async Task ProcessSubscriptionPurchaseAsync(string productId, bool autoRenew, Page currentPage)
    {
        // Re-entry guard, so double taps while a purchase runs are ignored; IsBusy is cleared in
        // finally on every exit path.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        // Marks a payment in progress for as long as this method runs; the background poll opens
        // its own scope, because it outlives this finally.
        System.IDisposable paymentActivity = PaymentActivityTracker.Begin();
        try
        {
            // The account must be known before paying, so signed-out users are sent to sign-in and
            // no payment is started in this call.
            if (await AuthState.IsAuthenticatedAsync() == false)
            {
                // Сохраняем намерение покупки, чтобы продолжить её после входа.
                jalsaTix.Services.Subscriptions.IPendingSubscriptionService pendingService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services
                    .GetService<jalsaTix.Services.Subscriptions.IPendingSubscriptionService>();
                string subscriptionType = DetermineSubscriptionType(productId);
                // Stores the product, plan type and page name so the purchase can be resumed after
                // sign-in; with no service in the container this is skipped.
                pendingService?.SetIntent(productId, subscriptionType, currentPage.GetType().Name);

                // Uses the page's own controller when the page hosts one; otherwise it creates one
                // with no-op callbacks just to start sign-in.
                AuthButtonController authController = (currentPage as IAuthButtonHost)?.AuthController
                    ?? new AuthButtonController(currentPage, "SubscriptionFlow", isLoading => { }, async state => await Task.CompletedTask);

                TrackPayment("payment_auth_required", "tbank", productId);
                await authController.OnAuthClickedAsync();
                return;
            }

            TrackPayment("payment_started", "tbank", productId, ("auto_renew", autoRenew ? "on" : "off"));

            TBankInitPaymentResult result = await SubscribeTBankAsync(productId, autoRenew);

            // Only the e-mail error codes lead to the popup; a null result means the user
            // cancelled, which is tracked and ends the flow.
            if (!result.Success && IsReceiptEmailRequired(result.ErrorCode))
            {
                result = await RequestReceiptEmailAndRetryAsync(productId, autoRenew, currentPage);
                if (result == null)
                {
                    TrackPayment("payment_init_failed", "tbank", productId, ("error_code", "receipt_email_cancelled"));
                    return;
                }
            }

            // A success without a payment URL is handled as a failure below.
            if (result.Success && !string.IsNullOrEmpty(result.PaymentUrl))
            {
                TrackPayment("payment_form_opened", "tbank", productId);
                await Browser.Default.OpenAsync(new Uri(result.PaymentUrl), BrowserLaunchMode.SystemPreferred);
                if (!string.IsNullOrEmpty(result.OrderId))
                {
                    // Not awaited: polling goes on after this method returns and IsBusy is
                    // cleared, and it runs only when the server returned an order id.
                    _ = WaitPaymentAndApplySubscriptionAsync(result.OrderId, productId);
                }
            }
            else
            {
                TrackPayment("payment_init_failed", "tbank", productId,
                    ("error_code", string.IsNullOrEmpty(result.ErrorCode) ? $"http_{result.HttpStatusCode}" : result.ErrorCode));
                await HandlePurchaseFailureAsync(result, currentPage);
            }
        }
        finally
        {
            IsBusy = false;
            paymentActivity?.Dispose();
        }
    }

    /// <summary>
    /// После открытия формы оплаты ждём итог по orderId, затем синхронизируем подписку с сервером
    /// и показываем страницу текущей подписки.
    /// </summary>
    private static async Task WaitPaymentAndApplySubscriptionAsync(string orderId, string sku)
    {
        System.IDisposable paymentActivity = PaymentActivityTracker.Begin();
        try
        {
            // Runs detached from the UI flow, so missing credentials or any exception simply end
            // it quietly.
            TBankPaymentAuthInfo? authInfo = await TBankPaymentService.ResolveAuthInfoAsync();
            if (authInfo == null)
            {
                return;
            }

            TBankPaymentService paymentService = new TBankPaymentService();
            TBankPaymentStatusResponse finalStatus = await paymentService.PollPaymentStatusAsync(orderId, authInfo.Value);

            // Only "success" and "failed" are reported as such; any other outcome, including a
            // null status, is logged as "timeout".
            TrackPayment("payment_result", "tbank", sku, ("result", finalStatus?.Outcome == "success" ? "success" : finalStatus?.Outcome == "failed" ? "failed" : "timeout"));
            // Anything other than a confirmed success ends here without syncing or navigation.
            if (finalStatus?.Outcome != "success")
            {
                return;
            }

            SubscriptionSyncService syncService = new SubscriptionSyncService();
            SyncStatus syncStatus = await syncService.SyncAsync();

            if (syncStatus == SyncStatus.Error)
            {
                // A sync that returns Error is retried once; a second Error falls through to the
                // page handling below.
                syncStatus = await syncService.SyncAsync();
            }

            if (syncStatus == SyncStatus.SubscriptionMustBeUpdated)
            {
                // Asks the singleton to refresh the local subscription when the sync reports it
                // must be updated.
                Subscriptions.Subscriptions.Instance.SendUpdateSubscription(null);
            }

            // The plan list page is closed before the current-subscription page is shown modally
            // on the main thread.
            await SubscriptionPage.CloseVisiblePageAsync();
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // Skips the push when that page is already visible, so a second copy is not
                    // stacked.
                    if (CurrentSubscriptionPage.IsVisiblePage)
                    {
                        return;
                    }

                    INavigation navigation = global::Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation;
                    if (navigation == null)
                    {
                        return;
                    }

                    await navigation.PushModalAsync(new CurrentSubscriptionPage(), false);
                }
                catch (Exception ex)
                {
                    _ = ex;
                }
            });
        }
        catch (Exception ex)
        {
            _ = ex;
        }
        finally
        {
            paymentActivity?.Dispose();
        }
    }

    /// <summary>
    /// The two server codes that mean a receipt address is missing or rejected.
    /// </summary>
    private static bool IsReceiptEmailRequired(string errorCode)
    {
        return errorCode == "email_required" || errorCode == "invalid_email";
    }

    /// <summary>
    /// Запрашивает e-mail, только если сервер его потребовал. Возвращает null при отказе
    /// ввести адрес; последующая ошибка сервера уже пользовательская и выводится обычным путём.
    /// </summary>
    private async Task<TBankInitPaymentResult> RequestReceiptEmailAndRetryAsync(string productId, bool autoRenew, Page currentPage)
    {
        // The loop shows the popup, retries the payment with the entered address, and repeats
        // while the server still rejects the e-mail.
        string enteredEmail = null;
        bool retryAsInvalid = false;

        while (true)
        {
            // The first popup is empty; later ones are pre-filled with the rejected address and
            // marked invalid.
            PopupReceiptEmail emailPopup = new PopupReceiptEmail(enteredEmail, retryAsInvalid);
            await currentPage.ShowPopupAsync(emailPopup);

            // Cancelling or leaving the field blank gives null, which the caller logs as a
            // cancelled receipt e-mail.
            if (emailPopup.WasCancelled || string.IsNullOrWhiteSpace(emailPopup.Email))
            {
                return null;
            }

            enteredEmail = emailPopup.Email;
            TBankInitPaymentResult result = await SubscribeTBankAsync(productId, autoRenew, enteredEmail);
            // Success, or any error not about the e-mail, ends the loop; that error then goes
            // through the normal failure handling.
            if (result.Success || !IsReceiptEmailRequired(result.ErrorCode))
            {
                return result;
            }

            retryAsInvalid = true;
        }
    }

    private static async Task HandlePurchaseFailureAsync(TBankInitPaymentResult result, Page currentPage)
    {
        // Закешированный каталог тарифов мог устареть — обновляем его с сервера.
        if (result.ErrorCode == "tariff_not_available")
        {
            try
            {
                await Subscriptions.Subscriptions.Instance.InitTALVETECSubscriptionAsync();
            }
            catch (Exception refreshException)
            {
                _ = refreshException;
            }

            PopupTariffUnavailable unavailablePopup = new PopupTariffUnavailable();
            await currentPage.ShowPopupAsync(unavailablePopup);

            await Toast.Make(AppResource.SubscriptionCatalogRefreshedMessage, ToastDuration.Short, 14).Show();

            // The plan list is opened only when the user chose to view the plans in the popup.
            if (unavailablePopup.ShowAvailablePlansRequested)
            {
                await currentPage.Navigation.PushModalAsync(new SubscriptionPage(), false);
            }
            return;
        }

        if (result.ErrorCode == "active_subscription_exists")
        {
            // The popup shows the name and expiry date of the active subscription held by the
            // singleton.
            string currentName = Subscriptions.Subscriptions.Instance.CurrentSubscriptionName;
            DateTime currentExpires = Subscriptions.Subscriptions.Instance.CurrentExpiresAt;
            PopupAlreadyHasSubscription alreadyPopup = new PopupAlreadyHasSubscription(currentName, currentExpires);
            await currentPage.ShowPopupAsync(alreadyPopup);
        }
        else
        {
            MessagePopup messagePopup = new MessagePopup(
                AppResource.TBankPaymentErrorTitle,
                AppResource.TBankPaymentInitError,
                MessagePopup.MessageType.Error);
            // Any other failure shows a generic error popup, which is not awaited, unlike the
            // others.
            currentPage.ShowPopup(messagePopup);
        }
    }

    /// <summary>
    /// Checks the patterns in a fixed order, case-insensitively: an id containing both "optimum"
    /// and "max" gives "Optimum", and "pro" is checked before "max"; no match gives "Unknown".
    /// </summary>
    private static string DetermineSubscriptionType(string subscriptionId)
    {
        if (subscriptionId.Contains("optimum", StringComparison.OrdinalIgnoreCase))
            return "Optimum";
        if (subscriptionId.Contains("pro", StringComparison.OrdinalIgnoreCase))
            return "Pro";
        if (subscriptionId.Contains("max", StringComparison.OrdinalIgnoreCase))
            return "Max";
        return "Unknown";
    }

    /// <summary>
    /// Appends plans to the given collection without clearing it, and returns its first item or a
    /// blank item; the parameter hides the instance property of the same name.
    /// </summary>
    public static SubscriptionItems InitListSubscriptions(ObservableCollection<SubscriptionItems> ListSubscriptions)
    {
        Subscriptions.Subscriptions subscriptions = Subscriptions.Subscriptions.Instance;
        if (subscriptions == null || subscriptions.ListSubscriptions == null)
        {
            // A missing catalog gives a blank item and adds nothing, so callers see an empty
            // buffer and keep their current data.
            return new SubscriptionItems(); // все последующие методы ViewModel'а обращаются к подпискам,
                                            // и поэтому ошибок допускать нельзя
        }
        foreach (SubscriptionData listSubscription in subscriptions.ListSubscriptions)
        {
            // Only TALVETEC entries go into the list; null entries are skipped.
            if (listSubscription == null || listSubscription.IsTALVETEC == false)
            {
                continue;
            }
            ListSubscriptions.Add(new SubscriptionItems()
            {
                Name = listSubscription.Name,
                ProductId = listSubscription.ID,
                Features = listSubscription.Features,
                TrialPeriod = GetFormatTrialPeriod(listSubscription.FreeTrialPeriodDays),
                TrialPeriodDays = GetFormatTrialPeriod2(listSubscription.FreeTrialPeriodDays),
                TrialPeriod2 = GetFormatTrialPeriod3(listSubscription.FreeTrialPeriodDays),
                TrialPeriodFree = GetFormatTrialPeriodFree(listSubscription.FreeTrialPeriodDays),
                MaxDevices = listSubscription.MaxDevices,
                Price = GetFormatPrice(listSubscription.Price),
                FullPrice = GetFullPrice(listSubscription.Price, listSubscription.Discount),
                Discount = listSubscription.Discount,
                IntroductoryPrice = string.IsNullOrEmpty(listSubscription.IntroductoryPrice) ? string.Empty : GetFormatIntroductoryPrice(listSubscription.IntroductoryPrice),
                IntroductoryPeriod = string.IsNullOrEmpty(listSubscription.IntroductoryPrice) ? string.Empty : GetFormatPeriod(0, 0, 0),
                BackgroundImageFileName = listSubscription.BackgroundImageFileName,
            });
        }
        return ListSubscriptions.Count > 0 ? ListSubscriptions[0] : new SubscriptionItems();
    }
    /// <summary>
    /// For a missing or non-positive trial length, the trial text helpers fall back to the plain
    /// subscribe-button text, or to an empty string in the days variant.
    /// </summary>
    private static string GetFormatTrialPeriod(int? trialPeriod)
    {
        if (trialPeriod == null || trialPeriod <= 0)
        {
            return AppResource.SubscriptionSubscribeButton;
        }
        return string.Format(AppResource.SubscriptionTrialPeriod, trialPeriod);
    }
    private static string GetFormatTrialPeriod2(int? trialPeriod)
    {
        if (trialPeriod == null || trialPeriod <= 0)
        {
            return  string.Empty;
        }
        // The day count is formatted into the day text first, and that result goes into the
        // free-period template.
        return  string.Format(AppResource.SubscriptionFreePeriod, string.Format(AppResource.SubscriptionPeriodDay, trialPeriod));
    }
    private static string GetFormatTrialPeriod3(int? trialPeriod)
    {
        if (trialPeriod == null || trialPeriod <= 0)
        {
            return AppResource.SubscriptionSubscribeButton;
        }
        return  string.Format(AppResource.SubscribeOptimum, trialPeriod);
    }
    private static string GetFormatTrialPeriodFree(int? trialPeriod)
    {
        if (trialPeriod == null || trialPeriod <= 0)
        {
            return AppResource.SubscriptionSubscribeButton;
        }
        return  string.Format(AppResource.SubscriptionTrialPeriodFree, trialPeriod);
    }
    private static string GetFormatIntroductoryPrice(string introductoryPrice)
    {
        if (string.IsNullOrEmpty(introductoryPrice) == true)
        {
            return string.Empty;
        }
        return string.Format(AppResource.SubscriptionIntroductoryPrice, introductoryPrice);
    }
    /// <summary>
    /// Days take priority over months, and months over years; example: (0, 2, 0) uses the
    /// plural-months text with 2, (1, 0, 0) uses the year text, and all zeros give an empty string.
    /// </summary>
    private static string GetFormatPeriod(int Year, int Month, int Day)
    {
        if (Day > 0)
        {
            return string.Format(AppResource.SubscriptionPeriodDay, Day);
        }
        if (Month == 1)
        {
            return AppResource.SubscriptionPeriodMonth;
        }
        if (Month > 1)
        {
            return string.Format(AppResource.SubscriptionPeriodMonths, Month);
        }
        if (Year > 0)
        {
            return string.Format(AppResource.SubscriptionPeriodYear, Year);
        }
        return "";
    }
    /// <summary>
    /// The price is stored in hundredths; a non-positive or missing value shows the free-price
    /// text.
    /// </summary>
    private static string GetFormatPrice(long? price)
    {
        if (price == null || price <= 0)
        {
            return AppResource.SubscriptionPriceFree;
        }
        // 100.00 => "100"
        // 100.50 => "100.50"
        if (price % 100 == 0)
        {               
            // Example: 10000 is a whole amount, so only 100 is formatted.
            return string.Format(AppResource.SubscriptionPrice11, (int)Math.Floor(Convert.ToDouble(price) / 100));
        }
        // Example: 10050 gives whole part 100 and remainder 50, passed to the two-part template.
        return string.Format(AppResource.SubscriptionPrice12, (int)Math.Floor(Convert.ToDouble(price) / 100), (int)(price % 100));
    }
    private static string GetFullPrice(long? price, float discount)
    {
        if (price == null || price <= 0 || discount <= 0)
        {
            return string.Empty;
        }
        double fullPrice = (price.Value / 100.0);
        // Reverses the discount percentage; example: price 29900 and discount 25 give 299 × 100 /
        // 75 ≈ 398.67, rounded to 399.
        fullPrice = (fullPrice * 100) / (double)(100 - discount);
        // Math.Round on a double rounds a tie to the nearest even number, so 398.5 becomes 398.
        return string.Format(AppResource.SubscriptionPrice11, Math.Round(fullPrice));
    }
}
