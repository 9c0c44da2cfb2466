/*
 * Process-wide singleton that holds the subscription state: the current plan (id, name, source,
 * type, expiry, devices), the user's auth status, purchase availability and the plan list shown in
 * the UI. InitTALVETECSubscriptionAsync fills ListSubscriptions and PromoSubscription from
 * SubscriptionSyncService, and the Get*Subcriptions methods read that list back.
 * SubscriptionStateLoader hydrates the current fields, and SubscriptionOff clears them through
 * SetStoredValueAsync under the same SecureStorage keys. Every Send* method delivers its event on
 * the main thread. CheckPurchaseAvailability reads AuthorizationStatus, which
 * CheckUserAuthorizationStatus sets only after an awaited check, so calling them back to back uses
 * the previous status.
 */
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.Services.SubscriptionSync;
using Microsoft.Maui.ApplicationModel;

using System.Diagnostics;
using System.Threading;

namespace jalsaTix.Subscriptions
{
    /// <summary>
    /// Plan entry shown on the subscriptions screen; entries filled from the backend have
    /// IsTALVETEC set, and only those are replaced on reload.
    /// </summary>
    public class SubscriptionData
    {
        /// <summary>
        /// ID is the value GetOptimumSubcriptions returns, and backend entries with a null or empty
        /// ID are skipped there.
        /// </summary>
        public string ID;
        public string Name;
        public string Description;
        public string Features;
        public int FreeTrialPeriodDays;
        public string IntroductoryPrice;
        public DateTime IntroductoryPricePeriod;

        public string BackgroundImageFileName { get; set; } = string.Empty;

        public float Discount { get; set; }
        public bool IsTALVETEC { get; set; }
        /// <summary>
        /// Holds PriceKopecks from the backend DTO unchanged, so it counts kopecks, not rubles.
        /// </summary>
        public long Price { get; set; }
        public int MaxDevices { get; set; }
    }

    public class Subscriptions
    {
        /// <summary>
        /// GetCurrentTypeSubscription maps CurrentSubscriptionType onto this enum by name, ignoring
        /// case.
        /// </summary>
        public enum TypeSubscription
        {
            None = 0,
            Pro = 1,
            Max = 2,
            Optimum = 3,
            Beta = 4,
            Trial = 5,
        }

        public enum UserAuthStatus
        {
            Unknown = 0,
            Authorized = 1,
            Unauthorized = 2
        }

        public enum PurchaseAvailability
        {
            Unknown = 0,
            Available = 1,
            Unavailable = 2
        }

        /// <summary>
        /// Is 0 while no purchase fetch runs and 1 while one does; it is written only through
        /// Interlocked, so two concurrent starters cannot both win.
        /// </summary>
        private int _isGettingPurchaseProduct;

        /// <summary>
        /// ExecutionAndPublication runs the factory once, even when several threads read Instance
        /// for the first time at the same moment.
        /// </summary>
        static readonly Lazy<Subscriptions> _instance = new Lazy<Subscriptions>(() =>
        {
            return new Subscriptions();
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Stays null until InitTALVETECSubscriptionAsync succeeds or a caller assigns it;
        /// GetOptimumSubcriptions handles the null case.
        /// </summary>
        public List<SubscriptionData> ListSubscriptions;

        /// <summary>
        /// On the main thread the action runs before this method returns. From any other thread it
        /// is queued, so the caller continues before the handlers run.
        /// </summary>
        static void InvokeOnMainThread(Action action)
        {
            if (MainThread.IsMainThread)
            {
                action();
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(action);
            }
        }

        #region Events

        /// <summary>
        /// Static, like UpdateSubscription, so handlers can attach without going through Instance.
        /// </summary>
        public static event EventHandler EventInitBillingRuStore;
        public static void SendEventInitBillingRuStore(object sender)
        {
            InvokeOnMainThread(() => { EventInitBillingRuStore?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler EventInitBillingRuStoreSuccess;
        public void SendEventInitBillingRuStoreSuccess(object sender)
        {
            InvokeOnMainThread(() => { EventInitBillingRuStoreSuccess?.Invoke(sender, EventArgs.Empty); });
        }

        /// <summary>
        /// Both default to false, and ShouldCheckSubscriptionOnStartup reads IsRuStoreInstalled.
        /// </summary>
        public bool IsBillingEnabled { get; set; } = false;
        public bool IsRuStoreInstalled { get; set; } = false;

        public int CurrentSubscriptionMaxDevices { get; set; } = 0;

        public UserAuthStatus AuthorizationStatus { get; set; } = UserAuthStatus.Unknown; // "Authorized", "Unauthorized", "Unknown"
        public PurchaseAvailability PaymentAvailability { get; set; } = PurchaseAvailability.Unknown; // "Available", "Unavailable", "Unknown"
        public string? PaymentUnavailableReason { get; set; }

        /// <summary>
        /// SubscriptionOff sets this to true after an explicit cancellation.
        /// </summary>
        public bool IsSubscriptionChecked { get; set; }

        // корутина в единственном экзмпляре
        public bool TryStartGetPurchaseProduct() =>
            Interlocked.CompareExchange(ref _isGettingPurchaseProduct, 1, 0) == 0;

        /// <summary>
        /// Resets the flag set by TryStartGetPurchaseProduct. A caller that won the start must call
        /// this, or every later start attempt returns false.
        /// </summary>
        public void FinishGetPurchaseProduct() =>
            Interlocked.Exchange(ref _isGettingPurchaseProduct, 0);

        /// <summary>
        /// Нужна ли проверка подписки на старте.
        /// </summary>
        public async Task<bool> ShouldCheckSubscriptionOnStartup()
        {
            // При успешной авторизации проверка подписки рассматривается
            // как нормальное поведение во время старта приложения.
            if (IsRuStoreInstalled && AuthorizationStatus == UserAuthStatus.Authorized)
            {
                return true;
            }

            // Otherwise fall back to the once-a-day check against the stored timestamp.
            return await MustCheckSubscription();
        }

        public async Task<bool> MustCheckSubscriptionByTime(TimeSpan interval)
        {
            try
            {
                // The stored value is a UTC file-time count (ToFileTimeUtc) written as decimal
                // text, which is how SubscriptionOff stores it.
                string timeTicks = await SecureStorage.Default.GetAsync("DateCheckCurrentSubscription");
                // A missing key counts as now, so the elapsed time is near zero and no check is
                // forced.
                if (timeTicks == null)
                {
                    timeTicks = DateTime.UtcNow.ToFileTimeUtc().ToString();
                }

                // Example with a one-day interval: a stamp 30 hours old returns true, while one 5
                // hours old falls through to false. An unparsable string leaves value at 0 and
                // returns true, and a negative number returns false.
                if (long.TryParse(timeTicks, out long value) && value > 0)
                {
                    DateTime savedDateTime = DateTime.FromFileTimeUtc(value);
                    if ((DateTime.UtcNow - savedDateTime) > interval)
                        return true;
                }
                else if (value == 0)
                    return true;
            }
            catch
            {
            }
            // Storage errors are swallowed and also give false.
            return false;
        }

        public async Task<bool> MustCheckSubscription()
        {
            return await MustCheckSubscriptionByTime(TimeSpan.FromDays(1));
        }

        public bool IsSubscriptionActive()
        {
            // Only checks that an id is set; expiry and source are ignored here, unlike in
            // IsServerConfirmedSubscriptionActive.
            return !string.IsNullOrEmpty(CurrentSubscriptionId);
        }

        static int GetSubscriptionPeriodInMonths(string subscriptionId)
        {
            // Order matters: any id containing "monthly_6" also contains "monthly", so the
            // six-month test must come first. Example: "subscription_talvetec_optimum_monthly"
            // gives 1, and an id with none of the markers gives 0.
            if (subscriptionId.Contains("year", StringComparison.OrdinalIgnoreCase))
                return 12;
            if (subscriptionId.Contains("monthly_6", StringComparison.OrdinalIgnoreCase))
                return 6;
            if (subscriptionId.Contains("monthly", StringComparison.OrdinalIgnoreCase))
                return 1;

            return 0;
        }

        public static DateTime GetNextRenewalDate(string subscriptionId, DateTime purchaseDate)
        {
            DateTime result = purchaseDate;
            int months = GetSubscriptionPeriodInMonths(subscriptionId);
            // An unknown period or an unset purchase date yields DateTime.MinValue as the "no
            // date" result.
            if (months == 0)
                return DateTime.MinValue;

            if (purchaseDate == DateTime.MinValue)
                return DateTime.MinValue;

            DateTime now = DateTime.UtcNow;

            // Each step adds the plan period plus 7 days, until the date is strictly after the
            // current UTC time. Example: a monthly plan bought 40 days ago first lands a few days
            // in the past, so a second step puts it about five weeks ahead.
            while (result <= now)
            {
                result = result.AddMonths(months);
                result = result.AddDays(7);
            }

            return result;
        }

        /// <summary>
        /// SubscriptionStateLoader fills these from SecureStorage keys of the same names, and
        /// SubscriptionOff clears them. CurrentExpiresAt uses MinValue to mean no known expiry.
        /// </summary>
        public string CurrentSubscriptionId { get; set; } = string.Empty;
        public string CurrentSubscriptionName { get; set; } = string.Empty;
        public DateTime CurrentExpiresAt { get; set; } = DateTime.MinValue;
        public string CurrentPurchaseId { get; set; } = string.Empty;
        public string CurrentSubscriptionSource { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "None", while SubscriptionOff sets it to empty; both give
        /// TypeSubscription.None in GetCurrentTypeSubscription.
        /// </summary>
        public string CurrentSubscriptionType { get; set; } = TypeSubscription.None.ToString();

        public static event EventHandler UpdateSubscription;
        public void SendUpdateSubscription(object sender)
        {
            InvokeOnMainThread(() => { UpdateSubscription?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler EventSubscriptionError;
        public void SendEventSubscriptionError(object sender)
        {
            InvokeOnMainThread(() => { EventSubscriptionError?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler EventSubscriptionDisabledNoInternet;
        public void SendEventSubscriptionDisabledNoInternet(object sender)
        {
            InvokeOnMainThread(() => { EventSubscriptionDisabledNoInternet?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler EventSubscriptionSuccess;
        public void SendEventSubscriptionSuccess(object sender)
        {
            InvokeOnMainThread(() => { EventSubscriptionSuccess?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler EventSuccess;
        public void SendEventSuccess(object sender)
        {
            InvokeOnMainThread(() => { EventSuccess?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler? EventAuthorizationStatusChanged;
        public void SendEventAuthorizationStatusChanged(object sender)
        {
            InvokeOnMainThread(() => { EventAuthorizationStatusChanged?.Invoke(sender, EventArgs.Empty); });
        }

        public event EventHandler? EventPurchaseAvailabilityChanged;
        public void SendEventPurchaseAvailabilityChanged(object sender)
        {
            InvokeOnMainThread(() => { EventPurchaseAvailabilityChanged?.Invoke(sender, EventArgs.Empty); });
        }

        /// <summary>
        /// Подписка действительно выдана сервером jalsaTix Backend.
        /// </summary>
        public bool IsTALVETECSubscription()
        {
            // Ordinal, case-sensitive comparison: "TALVETEC" would not match.
            if (String.CompareOrdinal(CurrentSubscriptionSource, "talvetec") == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// True only when the source is exactly "talvetec" or "rustore" (case-sensitive) and the
        /// expiry is either unset (MinValue) or still in the future. Example: source "rustore" with
        /// no stored expiry counts as active, but the same source with a past expiry does not.
        /// </summary>
        public bool IsServerConfirmedSubscriptionActive()
        {
            return (String.CompareOrdinal(CurrentSubscriptionSource, "talvetec") == 0
                    || String.CompareOrdinal(CurrentSubscriptionSource, "rustore") == 0)
                    && (CurrentExpiresAt == DateTime.MinValue || CurrentExpiresAt > DateTime.UtcNow);
        }

        public bool IsBetaSubcription()
        {
            // Uses an exact ordinal match against the weekly beta id, so partial or differently
            // cased ids do not count.
            if (String.CompareOrdinal(CurrentSubscriptionId, GetBetaSubscriptionId()) == 0)
                return true;
            else
                return false;
        }

        // GPlay compatibility — readiness/init are no-ops
        public bool IsReady()
        {
            return true;
        }

        /// <summary>
        /// Raises EventSuccess on the main thread and reports success without any billing setup.
        /// </summary>
        public bool Init()
        {
            SendEventSuccess(this);
            return true;
        }

        public bool InitBilling()
        {
            // Returns false and does nothing else.
            return false;
        }

        public void PurchaseProduct(string productId, object sender)
        {
            // Starts no purchase; it only raises EventSubscriptionError for the sender.
            SendEventSubscriptionError(sender);
        }

        public void GetPurchaseProduct(object sender)
        {
            // Only raises EventSuccess; no purchase data is fetched.
            SendEventSuccess(sender);
        }

        public bool GetPurchaseProductBilling(object sender)
        {
            return false;
        }

        public void ConfirmPurchase(string purchaseId, object sender)
        {
        }

        #endregion Events

        public string[] GetSupportSubcriptions()
        {
            // Returns the same list as GetOptimumSubcriptions.
            return GetOptimumSubcriptions();
        }

        public string[] GetPaySDKSupportSubcriptions()
        {
            // При переходе на T-Bank/IAS SDK оплаты в Android-приложении больше не используются.
            // Метод оставлен для совместимости со старым UI и возвращает пустой список.
            return [];
        }

        public string[] GetProSubcriptions()
        {
            return [];
        }

        public string[] GetOptimumSubcriptions()
        {
            // Сохраняем тот же API: экран подписок уже умеет рисовать список,
            // но данные теперь приходят от jalsaTix Backend.
            string[]? optimumSubscriptions = ListSubscriptions?.Where(x => x.IsTALVETEC && !string.IsNullOrEmpty(x.ID))
                .Select(x => x.ID)
                .ToArray();

            // When the list is null, or holds no backend entries with an id, callers still get the
            // monthly id as a single entry.
            if (optimumSubscriptions == null || optimumSubscriptions.Length <= 0)
                return [GetMonthlySubscriptionId()];

            return optimumSubscriptions;
        }

        public string[] GetPaySDKOptimumSubcriptions()
        {
            // При переходе на T-Bank/IAS SDK оплаты в Android-приложении больше не используются.
            return [];
        }

        public string GetNewYearSubscriptionId()
        {
            return "subcription_optimum_year_sold";
        }

        /// <summary>
        /// Текущая акционная подписка, приходит с бэкенда.
        /// null — акции нет или ещё не загружена.
        /// </summary>
        public TALVETECSubscriptionDto? PromoSubscription { get; private set; }

        /// <summary>
        /// Идентификатор акционной подписки.
        /// Если активной акции нет — fallback на базовый месяц.
        /// </summary>
        public string GetPromoSubscriptionId()
        {
            // PromoSubscription is replaced only when the backend returns a promo, so an earlier
            // promo remains after a reload that returns none.
            string? promoId = PromoSubscription?.SubscriptionId;
            if (!string.IsNullOrEmpty(promoId))
                return promoId;

            return GetMonthlySubscriptionId();
        }

        /// <summary>
        /// Человекочитаемое отображаемое имя акции.
        /// </summary>
        public string GetPromoSubscriptionName()
        {
            TALVETECSubscriptionDto? promo = PromoSubscription;
            // Through GetTitleTALVETECSubcriptions this returns the server name as is. A null
            // promo or a blank name gives an empty string.
            if (promo != null && !string.IsNullOrWhiteSpace(promo.SubscriptionName))
                return GetTitleTALVETECSubcriptions(promo.SubscriptionId, promo.SubscriptionName);

            return string.Empty;
        }

        public string GetMonthlySubscriptionId()
        {
            return "subscription_talvetec_optimum_monthly";
        }

        public string GetMonthlySubscriptionSoldId()
        {
            return "subcription_pay_optimum_monthly_sold";
        }

        public string GetBetaSubscriptionId()
        {
            return "subscription_talvetec_beta_weekly";
        }

        public string GetTitleTALVETECSubcriptions(string subscriptionId, string? serverName = null)
        {
            // SubscriptionName and GetPromoSubscriptionName both use this, so a blank stored name
            // shows as "Unknown".
            if (!string.IsNullOrWhiteSpace(serverName))
                return serverName;

            return "Unknown";
        }

        public static bool DetermineYearSold(string subscriptionId)
        {
            // Runs a case-insensitive substring test, so longer ids that contain this value also
            // match.
            if (subscriptionId.Contains("subcription_optimum_year_sold", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        public static Subscriptions Instance
        {
            get { return _instance.Value; }
        }

        public string SubscriptionName
        {
            get
            {
                // With no current id the name is empty, even if a stored name exists.
                if (!string.IsNullOrEmpty(CurrentSubscriptionId))
                {
                    return GetTitleTALVETECSubcriptions(CurrentSubscriptionId, CurrentSubscriptionName);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Clears the in-memory state first, so readers see no subscription even if a storage write
        /// below fails. The check stamp is set to now, which makes MustCheckSubscription return
        /// false for the next day.
        /// </summary>
        public async void SubscriptionOff()
        {
            // Explicit user action: a real "no active subscription" answer
            // must survive across process restarts.
            Instance.IsSubscriptionChecked = true;

            Instance.CurrentSubscriptionId = string.Empty;
            Instance.CurrentSubscriptionName = string.Empty;
            Instance.CurrentSubscriptionMaxDevices = 0;
            Instance.CurrentPurchaseId = string.Empty;
            Instance.CurrentExpiresAt = DateTime.MinValue;
            Instance.CurrentSubscriptionSource = string.Empty;
            Instance.CurrentSubscriptionType = string.Empty;

            try
            {
                // Empty values go through SetStoredValueAsync, which removes the keys. Later loads
                // read null for them, which SubscriptionStateLoader turns into empty strings or 0.
                await SetStoredValueAsync("CurrentSubscriptionId", string.Empty);
                await SetStoredValueAsync("CurrentSubscriptionName", string.Empty);
                await SetStoredValueAsync("CurrentSubscriptionMaxDevices", string.Empty);
                await SetStoredValueAsync("CurrentPurchaseId", string.Empty);
                await SetStoredValueAsync("CurrentSubscriptionSource", string.Empty);
                await SetStoredValueAsync("CurrentSubscriptionType", string.Empty);
                await SetStoredValueAsync("DateCheckCurrentSubscription", DateTime.UtcNow.ToFileTimeUtc().ToString());
                await SetStoredValueAsync("CurrentExpiresAt", string.Empty);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                Trace.WriteLine("[Subscriptions] SubscriptionOff storage error: " + ex.GetType().Name);
            }
        }

        internal static Task SetStoredValueAsync(string key, string value)
        {
            // Null or empty means delete: the key is removed instead of storing an empty string,
            // and the removal completes synchronously.
            if (string.IsNullOrEmpty(value))
            {
                SecureStorage.Default.Remove(key);
                return Task.CompletedTask;
            }

            return SecureStorage.Default.SetAsync(key, value);
        }

        public TypeSubscription GetCurrentTypeSubscription()
        {
            // Parsing ignores case, so "optimum" and "Optimum" both give Optimum, while an empty
            // or unknown name gives None. Enum.TryParse also accepts numeric text, so "3" gives
            // Optimum.
            if (!Enum.TryParse<TypeSubscription>(CurrentSubscriptionType, true, out TypeSubscription subscriptionType))
                return TypeSubscription.None; // Значение по умолчанию
            return subscriptionType;
        }

        public void CheckUserAuthorizationStatus(object sender)
        {
            // Fire-and-forget: this returns before the status is known, and
            // EventAuthorizationStatusChanged signals once AuthorizationStatus has been updated.
            _ = RefreshAuthorizationStatusAsync(sender);
        }

        public void CheckPurchaseAvailability(object sender)
        {
            // Only full Internet access counts, so constrained or local-only access is treated as
            // offline.
            bool hasInternet = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
            bool authorized = AuthorizationStatus == UserAuthStatus.Authorized;

            PaymentAvailability = hasInternet && authorized
                ? PurchaseAvailability.Available
                : PurchaseAvailability.Unavailable;

            // A missing connection is reported ahead of missing authentication, and the reason is
            // null only when purchase is available.
            PaymentUnavailableReason = !hasInternet ? "no_internet"
                : !authorized ? "not_authenticated"
                : null;
            SendEventPurchaseAvailabilityChanged(sender);
        }

        /// <summary>
        /// Загружает тарифы с бэкенда и заполняет ListSubscriptions.
        /// Возвращает false если бэкенд недоступен или список пуст — на UI тогда нет тарифов.
        /// </summary>
        public async Task<bool> InitTALVETECSubscriptionAsync()
        {
            try
            {
                SubscriptionSyncService syncService = new();

                List<TALVETECSubscriptionDto> optimum = await syncService.GetAvailableSubscriptionsAsync();

                // An empty or missing list returns false before anything changes, so the earlier
                // plans and promo stay in place.
                if (optimum == null || optimum.Count == 0)
                {
                    return false;
                }

                // Акционная подписка приходит отдельно — кладём в свойство.
                TALVETECSubscriptionDto? promo = await syncService.GetPromoSubscriptionAsync();
                if (promo != null)
                    PromoSubscription = promo;

                // Only backend-sourced entries are replaced, and entries without IsTALVETEC
                // survive the reload.
                if (ListSubscriptions == null)
                    ListSubscriptions = [];
                else
                    ListSubscriptions.RemoveAll(x => x.IsTALVETEC);

                foreach (TALVETECSubscriptionDto dto in optimum)
                {
                    // Periods of 1, 6 and 12 months get localized names, and any other period
                    // shows the raw subscription id.
                    string title = dto.PeriodMonth switch
                    {
                        1 => AppResource.SubscriptionOptimumName1,
                        6 => AppResource.SubscriptionOptimumName6,
                        12 => AppResource.SubscriptionOptimumName12,
                        _ => dto.SubscriptionId
                    };

                    // Description, Features and the introductory fields are left unset for backend
                    // entries.
                    ListSubscriptions.Add(new SubscriptionData
                    {
                        ID = dto.SubscriptionId,
                        Name = title,
                        Discount = dto.Discount,
                        Price = dto.PriceKopecks,
                        FreeTrialPeriodDays = dto.TrialDays,
                        MaxDevices = dto.MaxDevices,
                        IsTALVETEC = true
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the promo request, is logged and reported as
                // false.
                Trace.WriteLine("[Subscriptions] InitTALVETECSubscriptionAsync error: " + ex.Message);
                return false;
            }
        }

        private async Task RefreshAuthorizationStatusAsync(object sender)
        {
            bool authorized;

            try
            {
                authorized = await AuthState.IsAuthenticatedAsync();
            }
            catch (Exception)
            {
                // A failed check is recorded as Unknown rather than Unauthorized, and listeners
                // are still notified.
                AuthorizationStatus = UserAuthStatus.Unknown;
                SendEventAuthorizationStatusChanged(sender);
                return;
            }

            AuthorizationStatus = authorized ? UserAuthStatus.Authorized : UserAuthStatus.Unauthorized;
            SendEventAuthorizationStatusChanged(sender);
        }
    }
}
