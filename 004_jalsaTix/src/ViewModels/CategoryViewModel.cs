/*
 * Keeps an observable list of categories in step with the data store and exposes subscription
 * state for binding. Reloads come from LoadItemsCommand or from the static UpdateListCategories
 * events of several pages and view models. All of them go through one CoalescingReloadGate, which
 * calls ExecuteLoadItemsCommand with whatever exclusion GUID was last stored in
 * _pendingReloadExcludeGuid. Both the reload and the count refresh build a new list off to the
 * side, then hand it to CollectionSynchronizer on the main thread, which matches entries by GUID.
 * Instances subscribe to static events in the constructor and release them only through Detach.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Subscriptions;
using jalsaTix.Views;
using SQLite;

namespace jalsaTix.ViewModels
{
    public class CategoryViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing flag for the IsSubscriptionNotActive setter; while it is true the getter reports
        /// false, whatever the subscription state is.
        /// </summary>
        private bool _isSubscriptionError;
        private bool _isSubscriptionPanelExpanded;
        /// <summary>
        /// Serializes reloads; its RunningChanged callback drives IsBusy on the main thread, so a
        /// count refresh started while IsBusy is true returns at once.
        /// </summary>
        private readonly CoalescingReloadGate _reloadGate;

        /// <summary>
        /// Raised on the main thread by both commands and by OnUpdateListCategories; on the load
        /// paths it follows the awaited reload.
        /// </summary>
        public event ExecuteResult ExecuteResultEvent;

        public ObservableCollection<Category> Categories { get; set; }

        public Command LoadItemsCommand { get; set; }

        public Command UpdateCountItemsCommand { get; set; }
        /// <summary>
        /// Search text used only in the full-list path of ExecuteLoadItemsCommand; null or empty
        /// shows every non-deleted category.
        /// </summary>
        public string Query { get; set; }

        public string SubscriptionName
        {
            get
            {                
                return Subscriptions.Subscriptions.Instance.SubscriptionName;                
            }            
        }

        /// <summary>
        /// Maps the current subscription type to a display label; any type not listed falls back to
        /// the Optimum name, and an inactive subscription gives SubscriptionNoActive.
        /// </summary>
        public string SubscriptionNameShort
        {
            get
            {
                if (Subscriptions.Subscriptions.Instance.IsSubscriptionActive()) {                    
                    switch (Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription()) {
                        case Subscriptions.Subscriptions.TypeSubscription.Optimum:
                            return AppResource.SubscriptionNameOptimum;

                        case Subscriptions.Subscriptions.TypeSubscription.Beta:
                            return "Beta";

                        case Subscriptions.Subscriptions.TypeSubscription.Trial:
                            return AppResource.SubscriptionNameTrial;

                        default:
                            return AppResource.SubscriptionNameOptimum;
                    }
                }
                
                return AppResource.SubscriptionNoActive;
            }
        }
        /// <summary>
        /// The getter reads the subscription singleton on each call, while the setter stores only
        /// the error flag; setting true hides the inactive state even when no subscription is
        /// active.
        /// </summary>
        public bool IsSubscriptionNotActive
        {
            get
            {
                return !Subscriptions.Subscriptions.Instance.IsSubscriptionActive() && !_isSubscriptionError;
            }
            set
            {
                if (_isSubscriptionError != value) {
                    _isSubscriptionError = value;
                    OnPropertyChanged(nameof(IsSubscriptionNotActive));
                }
            }
        }
        public bool IsSubscriptionPanelExpanded
        {
            get { return _isSubscriptionPanelExpanded; }
            set
            {
                if (_isSubscriptionPanelExpanded != value)
                {
                    _isSubscriptionPanelExpanded = value;
                    OnPropertyChanged(nameof(IsSubscriptionPanelExpanded));
                }
            }
        }
        public string SubscriptionBannerText
        {
            get => _subscriptionBannerText;
            private set => SetProperty(ref _subscriptionBannerText, value);
        }
        private string _subscriptionBannerText = AppResource.SubscriptionSubscribeButton;

        /// <summary>
        /// A null item or an empty TrialPeriod2 restores the default subscribe text; otherwise the
        /// trial text is shown as it is.
        /// </summary>
        public void UpdateSubscriptionBannerText(Models.SubscriptionItems subscriptionItem)
        {
            SubscriptionBannerText = string.IsNullOrEmpty(subscriptionItem?.TrialPeriod2)
                ? AppResource.SubscriptionSubscribeButton
                : subscriptionItem.TrialPeriod2;
        }

        /// <summary>
        /// Computed on each read, so bindings refresh only when SubscriptionNameChanged raises it.
        /// </summary>
        public bool IsAddCategoryLocked => !Features.IsAvailableNewCategory();

        public CategoryViewModel(bool bForService=false)
        {
            // The lambda reads _pendingReloadExcludeGuid when the gate runs it, not when the
            // request is made, so a coalesced rerun uses the value written last.
            _reloadGate = new CoalescingReloadGate(() => ExecuteLoadItemsCommand(_pendingReloadExcludeGuid));
            _reloadGate.RunningChanged += (_, running) =>
                BeginOnMainThread(() => IsBusy = running);

            // With bForService set, no collection, commands or event handlers are created, so
            // Categories and both commands stay null.
            if (!bForService) {
                Categories = new ObservableCollection<Category>();

                LoadItemsCommand = new Command<object>(async CategoryItemGUID => {
                    // A non-null parameter must be a string GUID, because the cast throws for any
                    // other type; null becomes empty, which selects the full list.
                    _pendingReloadExcludeGuid = CategoryItemGUID != null ? (string)CategoryItemGUID : string.Empty;
                    await ReloadAsync();
                    await RunOnMainThreadAsync(() => ExecuteResultEvent?.Invoke());
                });

                // ExecuteUpdateCountItemsCommand is async void, so it returns at its first await
                // and the event is queued before the new counts are applied.
                UpdateCountItemsCommand = new Command(() => {
                    ExecuteUpdateCountItemsCommand();
                    BeginOnMainThread(() => ExecuteResultEvent?.Invoke());
                });

                // These are static events, so each subscription keeps this instance reachable
                // until Detach removes it.
                CategoryPage.UpdateListCategories += OnUpdateListCategories;
                CategoryDetailViewModel.UpdateListCategories += OnUpdateListCategories;
                ItemDetailViewModel.UpdateListCategories += OnUpdateListCategories;
                CreditCardDetailViewModel.UpdateListCategories += OnUpdateListCategories;
                DiscountCardDetailViewModel.UpdateListCategories += OnUpdateListCategories;
                DocumentDetailViewModel.UpdateListCategories += OnUpdateListCategories;
                SettingsPage.UpdateListCategories += OnUpdateListCategories;

                Subscriptions.Subscriptions.UpdateSubscription += OnUpdateSubscription;
            }
        }

        private bool _detached;

        /// <summary>
        /// Снимает подписку на глобальные события.
        /// </summary>
        public void Detach()
        {
            // The flag lets only the first call unsubscribe, so later calls return at once.
            if (_detached)
                return;
            _detached = true;

            CategoryPage.UpdateListCategories -= OnUpdateListCategories;
            CategoryDetailViewModel.UpdateListCategories -= OnUpdateListCategories;
            ItemDetailViewModel.UpdateListCategories -= OnUpdateListCategories;
            CreditCardDetailViewModel.UpdateListCategories -= OnUpdateListCategories;
            DiscountCardDetailViewModel.UpdateListCategories -= OnUpdateListCategories;
            DocumentDetailViewModel.UpdateListCategories -= OnUpdateListCategories;
            SettingsPage.UpdateListCategories -= OnUpdateListCategories;
            Subscriptions.Subscriptions.UpdateSubscription -= OnUpdateSubscription;
        }

        private void OnUpdateSubscription(object sender, EventArgs e)
        {
            SubscriptionNameChanged();
        }

        /// <summary>
        /// None of these four properties has a backing field that changes, so bindings update only
        /// when this method raises them.
        /// </summary>
        public void SubscriptionNameChanged()
        {
            OnPropertyChanged(nameof(SubscriptionName));
            OnPropertyChanged(nameof(SubscriptionNameShort));
            OnPropertyChanged(nameof(IsSubscriptionNotActive));
            OnPropertyChanged(nameof(IsAddCategoryLocked));
        }

        private string _pendingReloadExcludeGuid = string.Empty;

        /// <summary>
        /// Единая коалесцирующая операция: вызывает <see cref="ExecuteLoadItemsCommand"/>;
        /// запросы во время выполнения сливаются в один перезапуск.
        /// </summary>
        public Task ReloadAsync() => _reloadGate.RequestAsync();

        /// <summary>
        /// An event handler, hence async void; it always reloads the full list by clearing any
        /// exclusion GUID left from LoadItemsCommand.
        /// </summary>
        private async void OnUpdateListCategories(object sender, EventArgs e)
        {
            _pendingReloadExcludeGuid = string.Empty;
            await ReloadAsync();
            await RunOnMainThreadAsync(() => ExecuteResultEvent?.Invoke());
        }

        /// <summary>
        /// Field-by-field comparison that CollectionSynchronizer uses to decide whether an entry
        /// with the same GUID has changed; two nulls count as equal through ReferenceEquals, a
        /// single null as different.
        /// </summary>
        private static bool AreCategoriesEquivalent(Category existing, Category updated)
        {
            if (ReferenceEquals(existing, updated))
                return true;

            if (existing is null || updated is null)
                return false;

            return existing.GUID == updated.GUID &&
                existing.Name == updated.Name &&
                existing.CountItems == updated.CountItems &&
                existing.Color == updated.Color &&
                existing.Flag == updated.Flag &&
                existing.Note1 == updated.Note1 &&
                existing.IsLocked == updated.IsLocked &&
                existing.BackgroundImage == updated.BackgroundImage &&
                existing.DateModify == updated.DateModify;
        }

        private async Task ExecuteLoadItemsCommand(string CategoryItemGUID)
        {            
            try {
                var items = await DataStore.GetCategoriesAsync(true);
                // A null result together with OpenFailed means the database cannot be used by
                // this build, so the app closes instead of showing an empty list.
                if (items == null && DataStore.LastConnectResult == ConnectDbResult.OpenFailed) {                    

                    CloseApplicationBase.CloseApplication();
                    return;
                }

                // Filled here and applied to Categories only at the end, so an exception part way
                // through leaves the displayed list unchanged.
                var prepared = new List<Category>();
                                
                if (items != null) {
                    // An empty GUID gives the full list with counts and lock state; a non-empty
                    // one gives every other non-default category, without counts.
                    if (string.IsNullOrEmpty(CategoryItemGUID)) {
                        if (string.IsNullOrEmpty(Query)) {
                            // Higher Flag values sort first, then names in case-insensitive order;
                            // e.g. "b" with flag 2, "c" and "A" with flag 0 come out as b, A, c.
                            items = items
                                .Where(p => p.Flag != (ushort)CategoryFlags.DELETE)
                                .OrderByDescending(p => p.Flag)
                                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);
                        }
                        else {
                            // Name matches ignore case, but Note1 uses the ordinal Contains
                            // overload, so Query "bank" matches Name "Bank" but not Note1 "Bank".
                            items = items
                                .Where(p => p.Flag != (ushort)CategoryFlags.DELETE &&
                                            ((!string.IsNullOrEmpty(p.Name) && p.Name.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
                                            (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(Query))))
                                .OrderByDescending(p => p.Flag)
                                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);
                        }

                        if (items != null) {
                            // The four standard categories are placed first, in a fixed order,
                            // only when at least StandartCategoryCounts items passed the filter;
                            // below that they are left out completely, because the loop below
                            // skips their GUIDs too.
                            if ((items.Count()) >= UniDataStore.StandartCategoryCounts) {
                                var categoryAll = items.FirstOrDefault(p => p.GUID == UniDataStore.GuidCategoryAll);
                                if (categoryAll != null) {
                                    // Standard category names are replaced from resources, so they
                                    // follow the UI language rather than the stored name.
                                    categoryAll.CountItems = await DataStore.GetCountItemsForCategory(categoryAll.GUID);
                                    categoryAll.Name = AppResource.CategoryNameAll;
                                    prepared.Add(categoryAll);
                                }

                                var categoryCards = items.FirstOrDefault(p => p.GUID == UniDataStore.GuidCategoryCard);
                                if (categoryCards != null) {
                                    categoryCards.CountItems = await DataStore.GetCountItemsForCategory(categoryCards.GUID);
                                    categoryCards.Name = AppResource.CategoryNameCards;
                                    prepared.Add(categoryCards);
                                }

                                var categoryDiscountCards = items.FirstOrDefault(p => p.GUID == UniDataStore.GuidCategoryDiscountCard);
                                if (categoryDiscountCards != null) {
                                    categoryDiscountCards.CountItems = await DataStore.GetCountItemsForCategory(categoryDiscountCards.GUID);
                                    categoryDiscountCards.Name = AppResource.CategoryNameDiscountCards;
                                    // Any UI language other than Russian gets the English pattern
                                    // image.
                                    var culture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                                    categoryDiscountCards.BackgroundImage = culture.Equals("ru", StringComparison.OrdinalIgnoreCase) ? "shopping_pattern_ru.png" : "shopping_pattern_en.png";
                                    prepared.Add(categoryDiscountCards);
                                }

                                var categoryDocuments = items.FirstOrDefault(p => p.GUID == UniDataStore.GuidCategoryDocument);
                                if (categoryDocuments != null) {
                                    categoryDocuments.CountItems = await DataStore.GetCountItemsForCategory(categoryDocuments.GUID);
                                    categoryDocuments.Name = AppResource.CategoryNameDocuments;
                                    categoryDocuments.BackgroundImage = "documents.png";
                                    prepared.Add(categoryDocuments);
                                }
                            }

                            foreach (var item in items) {
                                if (item.GUID != UniDataStore.GuidCategoryAll &&
                                    item.GUID != UniDataStore.GuidCategoryCard &&
                                    item.GUID != UniDataStore.GuidCategoryDiscountCard &&
                                    item.GUID != UniDataStore.GuidCategoryDocument)
                                {
                                    // One count query per category, each awaited in turn.
                                    item.CountItems = await DataStore.GetCountItemsForCategory(item.GUID);

                                    // IsLocked is recomputed from Features on every full reload;
                                    // the standard categories above are not given a lock state.
                                    item.IsLocked = !Features.IsCategoryAccessible(item.GUID);

                                    prepared.Add(item);
                                }
                            }                            
                        }
                    }
                    else {
                        // Drops the given GUID and deleted categories, then keeps only
                        // IsNotDefault items; Query, counts and IsLocked are not applied on this
                        // path.
                        items = items.Where(p => p.Flag != (ushort)CategoryFlags.DELETE && p.GUID != CategoryItemGUID)
                                .OrderByDescending(p => p.Flag)
                                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);
                        if (items != null) {
                            foreach (var item in items) {
                                if (item.IsNotDefault) {
                                    prepared.Add(item);
                                }
                            }
                        }
                    }
                }

                // Categories is bound to the UI, so it is changed on the main thread; Synchronize
                // matches entries by GUID and uses AreCategoriesEquivalent to find the ones that
                // changed.
                await RunOnMainThreadAsync(() =>
                {
                    CollectionSynchronizer.Synchronize(Categories,
                        prepared,
                        c => c.GUID,
                        AreCategoriesEquivalent);
                });                                       
            }
            catch (Exception ex) {
                // Only a SQLiteException carried as the inner exception closes the app; any other
                // failure is swallowed and the list keeps its previous contents.
                if (ex.InnerException is SQLiteException) {
                    CloseApplicationBase.CloseApplication();
                }
            }
        }

        private async void ExecuteUpdateCountItemsCommand()
        {
            // IsBusy is shared with the reload gate, so a count refresh is dropped, not queued,
            // while another operation holds it.
            if (IsBusy)
                return;

            IsBusy = true;

            try {
                List<Category> snapshot;
                // Copied under a lock so the awaits below walk a fixed list rather than the live
                // collection.
                lock (Categories)
                    snapshot = Categories.ToList();

                var prepared = new List<Category>();
                foreach (var item in snapshot) {
                    // The clones carry the new counts and leave the shown objects untouched until
                    // Synchronize compares them on the main thread.
                    var clone = (Category)item.Clone();
                    clone.CountItems = await DataStore.GetCountItemsForCategory(clone.GUID);
                    prepared.Add(clone);
                }

                await RunOnMainThreadAsync(() =>
                {
                    CollectionSynchronizer.Synchronize(Categories,
                        prepared,
                        c => c.GUID,
                        AreCategoriesEquivalent);
                });
            }
            catch (Exception ex) {
                if (ex.InnerException is SQLiteException) {
                    CloseApplicationBase.CloseApplication();
                }
            }
            finally {
                // Reset on every path, including after a swallowed exception, so later refreshes
                // are not blocked.
                IsBusy = false;
            }
        }        

        public async Task<bool> SyncDBAsync()
        {
            // Disposed when the method exits, covering the success, false-result and exception
            // paths.
            using var operation = DataOperationTracker.Begin(DataOperationKind.Sync);
            try {
                var client = new WebDAVSync(DataStore.DatabasePath, SharedUnlockContext, null, null) { DefDataStore = DataStore };

                // Only a successful backup updates LastTimeSync (in UTC) and raises the TOTP
                // change event; a false result or any exception leads to a return value of false.
                if (await client.CreateBackupToWebDAV()) {
                    var settingsData = DataStore.GetSettingsData();
                    settingsData.LastTimeSync = DateTime.UtcNow;
                    await DataStore.SaveSettingsDataAsync(settingsData);
                    TotpDataEvents.RaiseChanged();
                    return true;
                }
            }
            catch (Exception) {
            }
            finally {
                // Runs whatever the outcome, including after a swallowed exception.
                DiscountQuickAccessService.RequestRefresh(DiscountMirrorRefreshReason.Sync);
            }

            return false;
        }

        public delegate void ExecuteResult();
    }
}
