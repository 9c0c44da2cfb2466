/*
 * Loads one category of stored entries, or a quick-access snapshot of discount cards, for a list
 * page. It filters them by Query, orders them by Sort, sets the IsLocked flag from feature limits,
 * and merges the result into the bound Items collection. Every reload goes through ReloadAsync,
 * which hands the work to a CoalescingReloadGate wrapping ExecuteLoadItemsCommand; the gate's
 * running flag drives IsBusy. Each load ends by updating Items and ListState inside main-thread
 * callbacks, and ListState feeds the visibility flags and the state message. The sort choice is
 * stored per category in Preferences, and the discount-card layout under one shared key.
 */
using jalsaTix.Autofill;
using jalsaTix.ItemDataLib;
using jalsaTix.ItemDataLib.Autofill;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Views;
using System.Collections.ObjectModel;
using System.Globalization;

namespace jalsaTix.ViewModels
{
	public class ItemsViewModel : BaseViewModel
	{
		private SortType _sort;
		private DiscountCardViewType _discountCardViewType;
		private bool _isQuickAccess;
		private DiscountQuickAccessSource? _quickAccessSource;
		private ItemsListState _listState;
		private DateTime? _updatedAtUtc;
		/// <summary>
		/// Quick-access load result. It is fetched only while this is null, and nothing in this
		/// class clears it, so later reloads reuse the first result and only re-filter and re-sort
		/// its cards.
		/// </summary>
		private DiscountQuickAccessLoadResult? _cachedQuickAccessResult;
		/// <summary>
		/// Created in both constructors with ExecuteLoadItemsCommand as its work, so every reload
		/// path (command, update events, ReloadAsync) runs through this one gate.
		/// </summary>
		private readonly CoalescingReloadGate _reloadGate;
		/// <summary>
		/// Set by Detach so that a second call skips the unsubscription.
		/// </summary>
		private bool _detached;

		/// <summary>
		/// Shared across all ItemsViewModel instances.
		/// </summary>
		private static readonly StoreRecognitionService s_storeRecognitionService = new();

		/// <summary>
		/// Raised on the main thread after each reload started by LoadItemsCommand or by a
		/// detail-page update event, but not after a direct ReloadAsync call.
		/// </summary>
		public delegate void ExecuteResult();
		public event ExecuteResult ExecuteResultEvent;
		public ObservableCollection<BaseItem> Items { get; set; }
		public Command LoadItemsCommand { get; set; }
		/// <summary>
		/// Read by ExecuteLoadItemsCommand on each load; setting it does not reload by itself, so
		/// the caller must call ReloadAsync or run LoadItemsCommand.
		/// </summary>
		public string Query { get; set; }

		/// <summary>
		/// The setter notifies and saves to Preferences only when the value changes; it does not
		/// reload the list.
		/// </summary>
		public SortType Sort
		{
			get => _sort;
			set
			{
				if (_sort != value)
				{
					_sort = value;
					OnPropertyChanged(nameof(Sort));
					SaveSortType(value);
				}
			}
		}

		/// <summary>
		/// Like Sort, this only notifies and persists on change. The stored key is shared by all
		/// instances rather than kept per category.
		/// </summary>
		public DiscountCardViewType DiscountCardView
		{
			get => _discountCardViewType;
			set
			{
				if (_discountCardViewType != value)
				{
					_discountCardViewType = value;
					OnPropertyChanged(nameof(DiscountCardView));
					SaveDiscountCardViewType(value);
				}
			}
		}

		/// <summary>
		/// Passed to DiscountCardListComposer as the store-name lookup. It returns null for an
		/// empty id or an id the shared service does not know.
		/// </summary>
		private static string ResolveStoreName(string storeId)
			=> string.IsNullOrEmpty(storeId) ? null : s_storeRecognitionService.GetStoreById(storeId)?.Name;

		/// <summary>
		/// Falls back to the bundled image name when the card has no StoreId, the store is unknown,
		/// or the store has no domain. Otherwise it builds a favicon-service URL from the store's
		/// domain.
		/// </summary>
		public string LogoUrl(DiscountCard discountCard)
		{
			StoreRecognitionService.StoreInfo store = null;
			if (!string.IsNullOrEmpty(discountCard.StoreId))
			{
				var service = new StoreRecognitionService();
				store = service.GetStoreById(discountCard.StoreId);
			}

			if (store is null || string.IsNullOrWhiteSpace(store.Domain))
				return "discountcard.png";

			return $"https://www.google.com/s2/favicons?sz=128&domain={store.Domain}";
		}

		public string CategoryGUID { get; set; }
		/// <summary>
		/// These flags compare CategoryGUID with the fixed category ids. They choose the preference
		/// key and the default sort, so CategoryGUID must be set before LoadSortType runs.
		/// </summary>
		public bool IsCategoryCards => CategoryGUID == UniDataStore.GuidCategoryCard;
		public bool IsCategoryDiscountCards => CategoryGUID == UniDataStore.GuidCategoryDiscountCard;
		public bool IsCategoryDocuments => CategoryGUID == UniDataStore.GuidCategoryDocument;
		public string CategoryName { get; set; } = string.Empty;

		/// <summary>
		/// The setter is private and only the quick-access constructor sets it to true. It also
		/// notifies the two properties whose values depend on it.
		/// </summary>
		public bool IsQuickAccess
		{
			get => _isQuickAccess;
			private set
			{
				if (_isQuickAccess != value)
				{
					_isQuickAccess = value;
					OnPropertyChanged(nameof(IsQuickAccess));
					OnPropertyChanged(nameof(IsStateOpenAppVisible));
					OnPropertyChanged(nameof(HasQuickAccessUpdatedAt));
				}
			}
		}

		public DiscountQuickAccessSource? QuickAccessSource
		{
			get => _quickAccessSource;
			private set
			{
				if (_quickAccessSource != value)
				{
					_quickAccessSource = value;
					OnPropertyChanged(nameof(QuickAccessSource));
				}
			}
		}

		/// <summary>
		/// Each flag listed below is derived from ListState, so all of them are re-notified here
		/// whenever the state changes.
		/// </summary>
		public ItemsListState ListState
		{
			get => _listState;
			set
			{
				if (_listState != value)
				{
					_listState = value;

					OnPropertyChanged(nameof(ListState));
					OnPropertyChanged(nameof(IsListVisible));
					OnPropertyChanged(nameof(IsStatePanelVisible));
					OnPropertyChanged(nameof(IsStateLoading));
					OnPropertyChanged(nameof(StateMessage));
					OnPropertyChanged(nameof(IsStateOpenAppVisible));
					OnPropertyChanged(nameof(IsSearchVisible));
				}
			}
		}

		public bool IsListVisible => ListState == ItemsListState.Ready;

		/// <summary>
		/// True when the discount-card category loaded fine but showed nothing: either nothing is
		/// stored or the query matched nothing.
		/// </summary>
		private bool IsDiscountCardsEmptyState => ListState is ItemsListState.NoItems or ItemsListState.NoResults;

		public bool IsStatePanelVisible => !IsListVisible;

		public bool IsStateLoading => ListState == ItemsListState.Loading;

		/// <summary>
		/// The three quick-access states insert AppName into their resource text. Ready and Loading
		/// fall through to an empty string.
		/// </summary>
		public string StateMessage
		{
			get
			{
				return ListState switch
				{
					ItemsListState.Empty => string.Format(AppResource.DiscountQuickAccessEmpty, AppName),
					ItemsListState.NotReady => string.Format(AppResource.DiscountQuickAccessNotReady, AppName),
					ItemsListState.Unavailable => string.Format(AppResource.DiscountQuickAccessUnavailable, AppName),
					ItemsListState.LoadError => AppResource.ItemsLoadErrorMessage,
					ItemsListState.NoItems => AppResource.CardsEmpty,
					ItemsListState.NoResults => AppResource.NothingFound,
					_ => string.Empty
				};
			}
		}

		/// <summary>
		/// The open-app button appears only in quick-access mode, and only for the states where the
		/// snapshot has nothing to show.
		/// </summary>
		public bool IsStateOpenAppVisible => IsQuickAccess && ListState is
			ItemsListState.Empty or ItemsListState.NotReady or ItemsListState.Unavailable;

		/// <summary>
		/// Besides Ready, search stays visible for normal discount cards in NoItems or NoResults.
		/// With NoResults the user can still edit the query that emptied the list.
		/// </summary>
		public bool IsSearchVisible =>
			ListState == ItemsListState.Ready ||
			(IsCategoryDiscountCards && !IsQuickAccess && IsDiscountCardsEmptyState);

		public DateTime? UpdatedAtUtc
		{
			get => _updatedAtUtc;
			set
			{
				if (_updatedAtUtc != value)
				{
					_updatedAtUtc = value;
					OnPropertyChanged(nameof(UpdatedAtUtc));
					OnPropertyChanged(nameof(QuickAccessUpdatedAtText));
					OnPropertyChanged(nameof(HasQuickAccessUpdatedAt));
				}
			}
		}

		public string AppName { get; } = string.Empty;
		public string OpenAppButtonText { get; } = string.Empty;

		/// <summary>
		/// Converts the stored UTC time to local time and formats it with the current culture's "g"
		/// (short date and short time) pattern. It is empty when no time is known.
		/// </summary>
		public string QuickAccessUpdatedAtText =>
			UpdatedAtUtc.HasValue
				? string.Format(
					AppResource.DiscountQuickAccessUpdatedAt,
					UpdatedAtUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
				: string.Empty;

		public bool HasQuickAccessUpdatedAt => IsQuickAccess && UpdatedAtUtc.HasValue;

        /// <summary>
        /// With bForService set, only AppName, the button text and the reload gate are set up. No
        /// Items collection, no LoadItemsCommand, no event subscriptions, and Sort keeps its
        /// default enum value instead of the saved one.
        /// </summary>
        public ItemsViewModel(string categoryGUID, string categoryName, bool bForService = false)
        {
            AppName = AutofillInfo.GetAppName();
            OpenAppButtonText = string.Format(AppResource.DiscountQuickAccessOpenApp, AppName);
            _reloadGate = new CoalescingReloadGate(ExecuteLoadItemsCommand);
            // RunningChanged may fire off the main thread, so IsBusy is set through
            // BeginOnMainThread.
            _reloadGate.RunningChanged += (_, running) =>
                BaseViewModel.BeginOnMainThread(() => IsBusy = running);

            if (!bForService)
            {
                // CategoryGUID is assigned before LoadSortType below, because the preference key
                // and the default sort both depend on it.
                CategoryGUID = categoryGUID;
                CategoryName = categoryName;
                Items = new ObservableCollection<BaseItem>();
                LoadItemsCommand = new Command(async () =>
                {
                    await ReloadAsync();
                    await RunOnMainThreadAsync(() => ExecuteResultEvent?.Invoke());
                });

				// These are static events, so this instance stays referenced by them until Detach
				// removes the handler.
				ItemDetailViewModel.UpdateListItems += OnUpdateListItems;
				CreditCardDetailViewModel.UpdateListItems += OnUpdateListItems;
                DiscountCardDetailViewModel.UpdateListItems += OnUpdateListItems;
                DocumentDetailViewModel.UpdateListItems += OnUpdateListItems;
                SettingsPage.UpdateListItems += OnUpdateListItems;
                CategoryDetailViewModel.UpdateListItems += OnUpdateListItems;

                LoadSortType();
                LoadDiscountCardViewType();
            }
        }

		/// <summary>
		/// Quick-access mode sets IsQuickAccess and QuickAccessSource and does not subscribe to the
		/// detail-page update events. Detach on such an instance removes handlers that were never
		/// added, which has no effect for C# events.
		/// </summary>
		public ItemsViewModel(string categoryGUID, string categoryName, DiscountQuickAccessSource quickAccessSource)
		{
			CategoryGUID = categoryGUID;
			CategoryName = categoryName;
			IsQuickAccess = true;
			QuickAccessSource = quickAccessSource;
			_reloadGate = new CoalescingReloadGate(ExecuteLoadItemsCommand);
			_reloadGate.RunningChanged += (_, running) =>
				BaseViewModel.BeginOnMainThread(() => IsBusy = running);

			Items = new ObservableCollection<BaseItem>();
			LoadItemsCommand = new Command(async () =>
			{
				await ReloadAsync();
				await RunOnMainThreadAsync(() => ExecuteResultEvent?.Invoke());
			});

			AppName = AutofillInfo.GetAppName();
			OpenAppButtonText = string.Format(AppResource.DiscountQuickAccessOpenApp, AppName);

			LoadSortType();
			LoadDiscountCardViewType();
		}

		/// <summary>
		/// All reloads go through the gate rather than calling ExecuteLoadItemsCommand directly.
		/// </summary>
		public Task ReloadAsync() => _reloadGate.RequestAsync();

		/// <summary>
		/// Runs when any subscribed detail page, the settings page or the category editor reports a
		/// change. It reloads, then raises ExecuteResultEvent on the main thread.
		/// </summary>
		private async void OnUpdateListItems(object? sender, EventArgs e)
		{
			await ReloadAsync();
			await RunOnMainThreadAsync(() => ExecuteResultEvent?.Invoke());
		}

		/// <summary>
		/// Unsubscribes from the detail update events. Idempotent.
		/// </summary>
		public void Detach()
		{
			if (_detached)
				return;
			_detached = true;
			ItemDetailViewModel.UpdateListItems -= OnUpdateListItems;
			CreditCardDetailViewModel.UpdateListItems -= OnUpdateListItems;
			DiscountCardDetailViewModel.UpdateListItems -= OnUpdateListItems;
			DocumentDetailViewModel.UpdateListItems -= OnUpdateListItems;
			SettingsPage.UpdateListItems -= OnUpdateListItems;
			CategoryDetailViewModel.UpdateListItems -= OnUpdateListItems;
		}

		/// <summary>
		/// Equality check handed to CollectionSynchronizer for items already matched by GUID. Types
		/// must match, shared fields must match, then the fields of the concrete type are compared.
		/// A type not listed in the switch counts as equal once the shared fields match.
		/// </summary>
		private static bool AreItemsEquivalent(BaseItem? existing, BaseItem updated)
		{
			if (ReferenceEquals(existing, updated))
				return true;

			if (existing is null || updated is null)
				return false;

			if (existing.GetType() != updated.GetType())
				return false;

			// IsLocked is compared too, so a change in the lock limit alone still counts as a
			// difference for an item.
			if (existing.GUID != updated.GUID ||
				existing.Text != updated.Text ||
				existing.Note1 != updated.Note1 ||
				existing.Color != updated.Color ||
				existing.CategoryGUID != updated.CategoryGUID ||
				existing.Flag != updated.Flag ||
				existing.DateModify != updated.DateModify ||
				existing.IsLocked != updated.IsLocked)
			{
				return false;
			}

			// The GetType check above already guarantees that updated has the same type, so each
			// case compares fields of one concrete type.
			switch (existing)
			{
				case Item:
				{
					if (updated is not Item newItem)
						return false;

					var existingItem = (Item)existing;
					return existingItem.WebSite == newItem.WebSite &&
						   existingItem.Email == newItem.Email &&
						   existingItem.Password == newItem.Password &&
						   existingItem.DatePasswordModify == newItem.DatePasswordModify &&
						   existingItem.IsPasswordExpired == newItem.IsPasswordExpired;
				}
				case CreditCard:
				{
					if (updated is not CreditCard newCard)
						return false;

					var existingCard = (CreditCard)existing;
					return existingCard.CardNumber == newCard.CardNumber &&
						   existingCard.CardholderName == newCard.CardholderName &&
						   existingCard.DateCard == newCard.DateCard &&
						   existingCard.CVC == newCard.CVC &&
						   existingCard.PIN == newCard.PIN;
				}
				case DiscountCard:
				{
					if (updated is not DiscountCard newDiscountCard)
						return false;

					var existingDiscountCard = (DiscountCard)existing;
					return existingDiscountCard.CardNumber == newDiscountCard.CardNumber &&
						   existingDiscountCard.Symbology == newDiscountCard.Symbology &&
						   existingDiscountCard.StoreId == newDiscountCard.StoreId &&
						   existingDiscountCard.CardPhotoSource == newDiscountCard.CardPhotoSource &&
						   existingDiscountCard.CardPhoto == newDiscountCard.CardPhoto &&
						   existingDiscountCard.BarcodeImage == newDiscountCard.BarcodeImage;
				}
				case DocumentItem:
				{
					if (updated is not DocumentItem newDocumentItem)
						return false;

					var existingDocumentItem = (DocumentItem)existing;
					return existingDocumentItem.DocumentTypeId == newDocumentItem.DocumentTypeId &&
						   existingDocumentItem.Series == newDocumentItem.Series &&
						   existingDocumentItem.Number == newDocumentItem.Number &&
						   existingDocumentItem.IssuedBy == newDocumentItem.IssuedBy &&
						   existingDocumentItem.IssueDate == newDocumentItem.IssueDate &&
						   existingDocumentItem.ExpirationDate == newDocumentItem.ExpirationDate &&
						   existingDocumentItem.FullName == newDocumentItem.FullName;
				}
				case TOTPItem:
				{
					if (updated is not TOTPItem newTotpItem)
						return false;

					var existingTotpItem = (TOTPItem)existing;
					return existingTotpItem.Issuer == newTotpItem.Issuer &&
						   existingTotpItem.Secret == newTotpItem.Secret &&
						   existingTotpItem.Period == newTotpItem.Period &&
						   existingTotpItem.Digits == newTotpItem.Digits &&
						   existingTotpItem.Algorithm == newTotpItem.Algorithm;
				}
				default:
					return true;
			}
		}

		/// <summary>
		/// Compute item layout on a background thread, then synchronize
		/// the observable list in place on the main thread.
		/// </summary>
		private async Task ExecuteLoadItemsCommand()
		{
			try
			{
				var prepared = new List<BaseItem>();

				// In quick-access mode with a source set, the method always returns from inside
				// the switch below. With no source set, it falls through to the category branches.
				if (IsQuickAccess)
				{
					if (QuickAccessSource is { } quickAccessSource)
					{
						// ListState shows Loading only on the first fetch. Later reloads reuse the
						// cached result without showing Loading.
						if (_cachedQuickAccessResult is null)
						{
							await RunOnMainThreadAsync(() =>
							{
								ListState = ItemsListState.Loading;
							});

							_cachedQuickAccessResult = await DiscountQuickAccessService
								.LoadForDisplayAsync(QuickAccessSource!.Value);
						}
						var mirror = _cachedQuickAccessResult;
						// UpdatedAtUtc is assigned here, outside the main-thread callbacks used
						// for Items and ListState.
						UpdatedAtUtc = mirror.UpdatedAtUtc;

						switch (mirror.Status)
						{
							case DiscountMirrorLoadStatus.Ready:
								// The composer receives the query, whether to sort by name, the
								// discount-card feature flag and count, and the store-name lookup;
								// Ready shows whatever it returns.
								foreach (var item in DiscountCardListComposer.Compose(
									mirror.Cards,
									Query,
									Sort == SortType.Name,
									Features.IsAvailableNewDiscountCard(int.MaxValue),
									Features.GetCountAvailableNewDiscountCard(),
									ResolveStoreName))
								{
									prepared.Add(item);
								}

								await RunOnMainThreadAsync(() =>
								{
									CollectionSynchronizer.Synchronize(
										Items, prepared, i => i.GUID, AreItemsEquivalent);
									ListState = ItemsListState.Ready;
								});
								return;
							case DiscountMirrorLoadStatus.Empty:
								// For the states other than Ready, prepared stays empty, so
								// synchronizing clears any cards from an earlier load before the
								// state panel appears.
								await RunOnMainThreadAsync(() =>
								{
									CollectionSynchronizer.Synchronize(
										Items, prepared, i => i.GUID, AreItemsEquivalent);
									ListState = ItemsListState.Empty;
								});
								return;
							case DiscountMirrorLoadStatus.NotReady:
								await RunOnMainThreadAsync(() =>
								{
									CollectionSynchronizer.Synchronize(
										Items, prepared, i => i.GUID, AreItemsEquivalent);
									ListState = ItemsListState.NotReady;
								});
								return;
							case DiscountMirrorLoadStatus.Unavailable:
							// Unavailable and any unrecognized status are both shown as
							// Unavailable.
							default:
								await RunOnMainThreadAsync(() =>
								{
									CollectionSynchronizer.Synchronize(
										Items, prepared, i => i.GUID, AreItemsEquivalent);
									ListState = ItemsListState.Unavailable;
								});
								return;
						}
					}
				}

				// Any category other than cards, discount cards and documents is treated as a
				// category of Item entries.
				if (CategoryGUID != UniDataStore.GuidCategoryCard &&
					CategoryGUID != UniDataStore.GuidCategoryDiscountCard &&
					CategoryGUID != UniDataStore.GuidCategoryDocument)
				{
					// By default an entry matches on its CategoryGUID; the All category replaces
					// the test so every entry that is not deleted matches.
					var fCondition = (Item p) => p.CategoryGUID == CategoryGUID;

					if (CategoryGUID == UniDataStore.GuidCategoryAll)
						fCondition = p => true;

					var items = await DataStore.GetItemsAsync(true);
					// A null list from the store is shown as LoadError. That is separate from an
					// exception, which the catch below handles.
					if (items is null)
					{
						await RunOnMainThreadAsync(() =>
						{
							ListState = ItemsListState.LoadError;
						});
						return;
					}

					if (string.IsNullOrEmpty(Query))
					{
						// Name sort orders by Text, ignoring case in the current culture. Any
						// other sort value keeps the store's order.
						items = Sort == SortType.Name
							? items.Where(p =>
									!UniDataStore.IsDeletedItem(p) && fCondition(p))
								.OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
							: items.Where(p =>
								!UniDataStore.IsDeletedItem(p) && fCondition(p));
					}
					else
					{
						items = Sort == SortType.Name
							? items.Where(p =>
							{
								if (UniDataStore.IsDeletedItem(p) || !fCondition(p))
									return false;
								// Text and Email are matched ignoring case in the current culture,
								// with Text as a substring and Email as a prefix. WebSite and
								// Note1 use the single-argument Contains, which is ordinal and
								// case-sensitive.
								return (!string.IsNullOrEmpty(p.Text) &&
									p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.Email) &&
										p.Email.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.WebSite) && p.WebSite.Contains(Query)) ||
									(!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(Query));
							}).OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
							: items.Where(p =>
							{
								if (UniDataStore.IsDeletedItem(p) || !fCondition(p))
									return false;
								return (!string.IsNullOrEmpty(p.Text) &&
									p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.Email) &&
										p.Email.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.WebSite) && p.WebSite.Contains(Query)) ||
									(!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(Query));
							});
					}

					// Locking follows the filtered and sorted order. With no subscription and an
					// items limit of 3, entries at index 0 to 2 are unlocked and the fourth onward
					// are locked. The limits from GetCountBlockItems come from all entries that
					// are not deleted, not from the filtered list.
					int index = 0;
					bool hasSubscription = Features.IsAvailableNewItems(int.MaxValue);
					var itemsLimits = await GetCountBlockItems();
					int itemsLimit = itemsLimits.items;
					foreach (var item in items)
					{
						if (!hasSubscription && index >= itemsLimit)
						{
							// IsLocked is written onto the entry objects returned by the data
							// store, so the flag sits on those instances.
							item.IsLocked = true;
						}
						else
						{
							item.IsLocked = false;
						}

						prepared.Add(item);
						index++;
					}

					await RunOnMainThreadAsync(() =>
					{
						CollectionSynchronizer.Synchronize(
							Items, prepared, i => i.GUID, AreItemsEquivalent);
						ListState = ItemsListState.Ready;
					});
					return;
				}

				if (CategoryGUID == UniDataStore.GuidCategoryCard)
				{
					var cardsItems = await DataStore.GetCreditCardsAsync(true);
					if (cardsItems is null)
					{
						await RunOnMainThreadAsync(() =>
						{
							ListState = ItemsListState.LoadError;
						});
						return;
					}

					if (string.IsNullOrEmpty(Query))
					{
						cardsItems = Sort == SortType.Name
							? cardsItems.Where(p => !UniDataStore.IsDeletedItem(p))
								.OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
							: cardsItems.Where(p => !UniDataStore.IsDeletedItem(p));
					}
					else
					{
						cardsItems = Sort == SortType.Name
							? cardsItems.Where(p =>
							{
								if (UniDataStore.IsDeletedItem(p))
									return false;
								// Cards match on Text (substring), CardholderName and CardNumber
								// (prefixes), all ignoring case, or on Note1 with case-sensitive
								// Contains.
								return (!string.IsNullOrEmpty(p.Text) &&
										p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									   (!string.IsNullOrEmpty(p.CardholderName) &&
										p.CardholderName.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									   (!string.IsNullOrEmpty(p.CardNumber) &&
										p.CardNumber.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									   (!string.IsNullOrEmpty(p.Note1) &&
										p.Note1.Contains(Query));
							}).OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
							: cardsItems.Where(p =>
							{
								if (UniDataStore.IsDeletedItem(p))
									return false;
								return (!string.IsNullOrEmpty(p.Text) &&
										p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									   (!string.IsNullOrEmpty(p.CardholderName) &&
										p.CardholderName.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									   (!string.IsNullOrEmpty(p.CardNumber) &&
										p.CardNumber.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									   (!string.IsNullOrEmpty(p.Note1) &&
										p.Note1.Contains(Query));
							});
					}

					// Same locking as for items, but it uses the card share of the limit. That
					// share is what remains after items take their part, so cards can be locked
					// even when few exist.
					int index = 0;
					bool hasSubscription = Features.IsAvailableNewItems(int.MaxValue);
					var cardsLimits = await GetCountBlockItems();
					int cardsLimit = cardsLimits.cards;
					foreach (var item in cardsItems)
					{
						if (!hasSubscription && index >= cardsLimit)
						{
							item.IsLocked = true;
						}
						else
						{
							item.IsLocked = false;
						}

						prepared.Add(item);
						index++;
					}

					await RunOnMainThreadAsync(() =>
					{
						CollectionSynchronizer.Synchronize(
							Items, prepared, i => i.GUID, AreItemsEquivalent);
						ListState = ItemsListState.Ready;
					});
					return;
				}

				// Discount cards use the same composer as quick access; DiscountCardListComposer
				// itself applies the filtering, sorting and limits.
				if (CategoryGUID == UniDataStore.GuidCategoryDiscountCard)
				{
					var discountCardsItems = await DataStore.GetDiscountCardsAsync(true);
					if (discountCardsItems is null)
					{
						await RunOnMainThreadAsync(() =>
						{
							ListState = ItemsListState.LoadError;
						});
						return;
					}

					var filtered = DiscountCardListComposer.Compose(
						discountCardsItems,
						Query,
						Sort == SortType.Name,
						Features.IsAvailableNewDiscountCard(int.MaxValue),
						Features.GetCountAvailableNewDiscountCard(),
						ResolveStoreName);

					foreach (var item in filtered)
						prepared.Add(item);

					// An empty result is NoItems when Query is empty and NoResults otherwise. For
					// example, the query "xyz" matching no card gives NoResults, and search stays
					// visible.
					ItemsListState discountCardsListState = filtered.Count > 0
						? ItemsListState.Ready
						: (string.IsNullOrEmpty(Query) ? ItemsListState.NoItems : ItemsListState.NoResults);

					await RunOnMainThreadAsync(() =>
					{
						CollectionSynchronizer.Synchronize(
							Items, prepared, i => i.GUID, AreItemsEquivalent);
						ListState = discountCardsListState;
					});

					return;
				}

				// Documents are never locked. They also accept a third sort, DocumentType.
				if (CategoryGUID == UniDataStore.GuidCategoryDocument)
				{
					var documentsItems = await DataStore.GetDocumentsAsync(true);
					if (documentsItems is null)
					{
						await RunOnMainThreadAsync(() =>
						{
							ListState = ItemsListState.LoadError;
						});
						return;
					}

					if (string.IsNullOrEmpty(Query))
					{
						// DocumentType orders by DocumentTypeId, then by Text ignoring case. Any
						// other non-name sort keeps the store's order.
						documentsItems = Sort == SortType.Name
							? documentsItems.Where(p => !UniDataStore.IsDeletedItem(p))
								.OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
							: Sort == SortType.DocumentType
								? documentsItems.Where(p => !UniDataStore.IsDeletedItem(p))
									.OrderBy(p => p.DocumentTypeId)
									.ThenBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
								: documentsItems.Where(p => !UniDataStore.IsDeletedItem(p));
					}
					else
					{
						documentsItems = Sort == SortType.Name
							? documentsItems.Where(p =>
							{
								if (UniDataStore.IsDeletedItem(p))
									return false;
								return (!string.IsNullOrEmpty(p.Text) &&
									p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.FullName) &&
										p.FullName.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.Number) &&
										p.Number.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.Series) &&
										p.Series.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
									(!string.IsNullOrEmpty(p.Note1) &&
										p.Note1.Contains(Query));
							}).OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
							: Sort == SortType.DocumentType
								? documentsItems.Where(p =>
									{
										if (UniDataStore.IsDeletedItem(p))
											return false;
										return (!string.IsNullOrEmpty(p.Text) &&
											p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.FullName) &&
												p.FullName.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.Number) &&
												p.Number.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.Series) &&
												p.Series.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.Note1) &&
												p.Note1.Contains(Query));
									}).OrderBy(p => p.DocumentTypeId).ThenBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase)
								: documentsItems
									.Where(p =>
									{
										if (UniDataStore.IsDeletedItem(p))
											return false;
										return (!string.IsNullOrEmpty(p.Text) &&
											p.Text.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.FullName) &&
												p.FullName.Contains(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.Number) &&
												p.Number.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.Series) &&
												p.Series.StartsWith(Query, StringComparison.CurrentCultureIgnoreCase)) ||
											(!string.IsNullOrEmpty(p.Note1) &&
												p.Note1.Contains(Query));
									}).OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase);
					}

					foreach (var item in documentsItems)
					{
						// Reset explicitly, since these instances may carry the flag from an
						// earlier assignment.
						item.IsLocked = false;
						prepared.Add(item);
					}

					await RunOnMainThreadAsync(() =>
					{
						CollectionSynchronizer.Synchronize(
							Items, prepared, i => i.GUID, AreItemsEquivalent);
						ListState = ItemsListState.Ready;
					});
					return;
				}

			}
			catch (Exception ex)
			{
				// A SQLite failure, at the top level or as the direct inner exception, closes the
				// application. Any other exception leaves Items as it is and shows LoadError.
				if (ex is SQLite.SQLiteException || ex.InnerException is SQLite.SQLiteException)
				{
					CloseApplicationBase.CloseApplication();
				}
				else
				{
					await RunOnMainThreadAsync(() =>
					{
						ListState = ItemsListState.LoadError;
					});
				}
			}
		}

		/// <summary>
		/// Splits the limit from GetCountAvailableNewItems between items and cards, with items
		/// first. With a limit of 10 and 7 items, the result is (7, up to 3 cards). With 12 items,
		/// it is (10, 0). A limit of 0 returns (0, 0), which locks everything unless
		/// IsAvailableNewItems reports true.
		/// </summary>
		private async Task<(int items, int cards)> GetCountBlockItems()
		{
			int freeLimit = Features.GetCountAvailableNewItems();
			if (freeLimit == 0)
				return (0, 0);

			var items = await DataStore.GetItemsAsync(true);
			items = items.Where(p => !UniDataStore.IsDeletedItem(p));
			int itemCount = items.Count();
			itemCount = Math.Min(itemCount, freeLimit);

			int cardCount = 0;
			// Cards are only counted when items have not used up the whole limit; otherwise their
			// share stays 0.
			if (itemCount < freeLimit)
			{
				var creditCards = await DataStore.GetCreditCardsAsync(true);
				creditCards = creditCards.Where(p => !UniDataStore.IsDeletedItem(p));
				cardCount = creditCards.Count();
				cardCount = Math.Min(cardCount, freeLimit - itemCount);
			}

			return (itemCount, cardCount);
		}

		/// <summary>
		/// Sums the non-deleted items and credit cards; discount cards and documents are not
		/// included.
		/// </summary>
		public async Task<int> GetCountAllItems()
		{
			var items = await DataStore.GetItemsAsync(true);
			items = items.Where(p => !UniDataStore.IsDeletedItem(p));
			int cardsCount = items.Count();

			var creditCards = await DataStore.GetCreditCardsAsync(true);
			creditCards = creditCards.Where(p => !UniDataStore.IsDeletedItem(p));
			cardsCount += creditCards.Count();

			return cardsCount;
		}

		public async Task<int> GetCountDiscountCards()
		{
			var items = await DataStore.GetDiscountCardsAsync(true);
			items = items.Where(p => !UniDataStore.IsDeletedItem(p));

			return items.Count();
		}

		public async Task<int> GetCountDocuments()
		{
			var items = await DataStore.GetDocumentsAsync(true);
			items = items.Where(p => !UniDataStore.IsDeletedItem(p));

			return items.Count();
		}

		/// <summary>
		/// Returns null for an empty url or for any exception. It returns an empty list when no
		/// entry matches.
		/// </summary>
		public async Task<List<Item>?> GetItemForUrl(string url)
		{
			if (string.IsNullOrEmpty(url))
				return null;

			try
			{
				var items = await DataStore.GetItemsAsync(false);
				// AutofillTarget.Matches decides whether the stored WebSite fits the requested
				// url; deleted entries are skipped first.
				var matchingItems = items.Where(item =>
						!UniDataStore.IsDeletedItem(item) &&
						AutofillTarget.Matches(item.WebSite, url))
					.ToList();

				return matchingItems;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Any value other than Sequential toggles to Sequential. The property setter persists the
		/// new value.
		/// </summary>
		public void ToggleDiscountCardViewType()
		{
			DiscountCardView = DiscountCardView == DiscountCardViewType.Sequential
				? DiscountCardViewType.TwoColumn
				: DiscountCardViewType.Sequential;
		}

		private void SaveSortType(SortType sortType)
		{
			try
			{
				Preferences.Set(GetSortTypePreferenceKey(), (int)sortType);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Writes the backing field directly, so loading neither raises PropertyChanged nor saves
		/// the value straight back.
		/// </summary>
		private void LoadSortType()
		{
			try
			{
				string key = GetSortTypePreferenceKey();
				int defaultValue = GetDefaultSortType();
				// The key and the default depend on the category, so each category keeps its own
				// saved sort.
				int savedValue = Preferences.Get(key, defaultValue);
				_sort = (SortType)savedValue;
			}
			catch (Exception)
			{
				// Any failure reading Preferences falls back to the category default.
				_sort = (SortType)GetDefaultSortType();
			}
		}

		/// <summary>
		/// Category checks are tried in order. Every category without a dedicated key, including
		/// All, shares the item key.
		/// </summary>
		private string GetSortTypePreferenceKey()
		{
			if (IsCategoryCards)
				return "SortType_CreditCard";
			else if (IsCategoryDiscountCards)
				return "SortType_DiscountCard";
			else if (IsCategoryDocuments)
				return "SortType_Document";
			else
				return "SortType_Item";
		}

		/// <summary>
		/// Documents default to DocumentType; every other category defaults to Date.
		/// </summary>
		private int GetDefaultSortType()
		{
			return IsCategoryDocuments ? (int)SortType.DocumentType : (int)SortType.Date;
		}

		private void SaveDiscountCardViewType(DiscountCardViewType viewType)
		{
			try
			{
				Preferences.Set("DiscountCardViewType", (int)viewType);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Defaults to TwoColumn, both when nothing is saved and when reading fails. Like
		/// LoadSortType, it bypasses the setter.
		/// </summary>
		private void LoadDiscountCardViewType()
		{
			try
			{
				int savedValue = Preferences.Get("DiscountCardViewType", (int)DiscountCardViewType.TwoColumn);
				_discountCardViewType = (DiscountCardViewType)savedValue;
			}
			catch (Exception)
			{
				_discountCardViewType = DiscountCardViewType.TwoColumn;
			}
		}
	}
}
