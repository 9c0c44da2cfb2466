/*
 * Hosts the adaptive shell. It binds the nav rail, category grid, sections, items, TOTP, settings
 * and support panes to the shared AdaptiveSessionState, and ApplyLayout decides from that state
 * which panes are visible and how wide they are. Discount cards open in the items side panel,
 * either as a read-only detail view (the card panel) or as an inline form card. The form
 * coordinator presents and dismisses that form card through IFormPresenter. Other records show in
 * a RecordPaneView under their list row. Most changes to the section, the selected item, the panel
 * or a form end in ApplyLayout. Account, cashier and QR content share one modal overlay, which
 * opens only when no overlay is already showing.
 */
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Platform;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using ShellSection = jalsaTix.Services.Layout.ShellSection;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Subscriptions;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.Forms;
using jalsaTix.Views.ItemViews;
using jalsaTix.Views.Panes;
using jalsaTix.Views.Popups;
using jalsaTix.Views.Records;
using jalsaTix.Views.Shell;
using System.ComponentModel;
using Microsoft.Maui.Devices;

namespace jalsaTix.Views;

public partial class AdaptiveShellPage : ContentPage, IAccountWindowHost, ISubscriptionPage, IAuthButtonHost, IRecordPaneHost, IFormPresenter, ICardCashierHost, ITotpQrExportHost, IPostLoginSyncHost
{
    bool IAccountWindowHost.ShowAccountWindow(View content, VisualElement? returnFocusTo)
    {
        // Any open overlay blocks the account window, whatever its kind, and the false result
        // tells the caller that nothing was shown.
        if (Overlay.IsOpen)
            return false;

        ShowOverlay(content, OverlayKind.Account, returnFocusTo);
        return true;
    }

    void IAccountWindowHost.CloseAccountWindow()
    {
        // Only account content is closed here, so a cashier or QR overlay opened by another path
        // stays open.
        if (Overlay.Kind == OverlayKind.Account)
            CloseOverlay();
    }

    // ==================== Form-as-card (new-record, discount cards) ====================

    private InlineRecordFormCard? m_cardFormCard;
    /// <summary>
    /// Token of the session whose form m_cardFormCard shows. IsShownInCardForm matches sessions
    /// against it, and dismissal resets it to default.
    /// </summary>
    private Guid m_cardFormToken;

    private void InitializeCardForm()
    {
        // Keeps an open card form's presentation in step when the items side panel switches
        // between docked and overlay mode.
        ItemsPane.SidePanelModeChanged += OnSidePanelModeChangedForCardForm;
    }

    // Placement decision: discount-card new records and edits present in the
    // items side panel.
    private static bool IsCardFormSession(FormSession session)
        => session.RecordType == RecordType.DiscountCard
           && (session.Kind == FormKind.NewRecord || session.Kind == FormKind.EditRecord)
           && session.Placement.Host == FormHostKind.SidePanel;

    /// <summary>
    /// Routing by token means Dismiss, FlushPendingInput and FocusFirstField only treat a session
    /// as a card form while its card is actually on screen. A dismissed session falls through to
    /// the kind-based paths.
    /// </summary>
    private bool IsShownInCardForm(FormSession session)
        => m_cardFormCard is not null && session.Token == m_cardFormToken;

    /// <summary>
    /// Builds a new InlineRecordFormCard on every call. A session that already carries a view model
    /// is being shown again (fresh is false), so its draft is reused and the field focused last is
    /// restored. A fresh session gets its view model from CreateCardFormViewModel, and the method
    /// returns without showing anything when that yields null.
    /// </summary>
    private void PresentCardForm(FormSession session)
    {
        bool fresh = session.ViewModel is null;
        if (session.ViewModel is null)
        {
            var viewModel = CreateCardFormViewModel(session);
            if (viewModel is null)
                return;

            session.ViewModel = viewModel;
        }

        // IsCardFormSession limited the session to DiscountCard, so its view model is expected to
        // be a DiscountCardDetailViewModel; any other type throws here.
        var card = (DiscountCardDetailViewModel)session.ViewModel!;
        var cardForm = new InlineRecordFormCard { Host = this };
        cardForm.Bind(RecordType.DiscountCard, card);

        // Track live size changes for adaptive metrics.
        cardForm.SizeChanged += OnCardFormSizeChanged;

        // The card and token are stored before the card is shown, so the size-changed handler and
        // Dismiss recognise this card from its first event.
        m_cardFormCard = cardForm;
        m_cardFormToken = session.Token;

        // A new record drops the detail-card reference so the panel holds only the form. An edit
        // selects the edited record and keeps _cardPanelCard on it, and
        // RestorePanelAfterCardFormCancelled later uses the record to reopen the detail card after
        // Cancel.
        if (session.Kind == FormKind.NewRecord)
        {
            // Header "+" toggle shows while the form is open.
            _cardPanelCard = null;
            ItemsPane.SetAddRecordActive(true);
        }
        else if (session.Record is { } edited)
        {
            AdaptiveSessionState.Current.SelectedItem = edited;
            if (_cardPanelCard is null)
                _cardPanelCard = edited as DiscountCard;
        }

        // The card goes into the panel before presentation is applied, so
        // ApplyCardFormPresentation reads the panel's current mode. Metrics and the layout pass
        // follow.
        ItemsPane.ShowSidePanelForm(cardForm);
        ApplyCardFormPresentation(cardForm);
        ApplyCardFormMetrics(cardForm, session);
        ApplyLayout();

        if (!fresh)
            cardForm.FocusField(session.LastFocusedFieldKey);
    }

    /// <summary>
    /// Returns null, and so no form, for a new record without a section or an edit whose record is
    /// not a DiscountCard.
    /// </summary>
    private static DiscountCardDetailViewModel? CreateCardFormViewModel(FormSession session)
    {
        if (session.Kind == FormKind.NewRecord)
        {
            var section = session.Section;
            if (section is null)
                return null;
            var v = Services.Forms.NewRecordViewModelFactory.Create(RecordType.DiscountCard, section, null);
            return (DiscountCardDetailViewModel)v;
        }

        // Edit: working COPY; grouping section drives the BIN catalog.
        var source = session.Record as DiscountCard;
        if (source is null)
            return null;
        var state = AdaptiveSessionState.Current;
        // The category is the card's own, matched by GUID. When the card's CategoryGUID matches
        // nothing loaded, the selected category is used, and that may itself be null.
        var category = state.Categories.Categories.FirstOrDefault(c => c.GUID == source.CategoryGUID)
                       ?? state.SelectedCategory;
        // The edit works on a clone, so a cancelled edit leaves the stored card untouched.
        return new DiscountCardDetailViewModel((DiscountCard)source.Clone(), true, category);
    }

    private void ApplyCardFormPresentation(InlineRecordFormCard card)
    {
        // Docked maps to SidePanelDocked; every other side panel mode maps to SidePanelOverlay.
        card.SetPresentation(ItemsPane.CurrentSidePanelMode == ItemDataLib.Layout.SidePanelMode.Docked
            ? FormCardPresentation.SidePanelDocked
            : FormCardPresentation.SidePanelOverlay);
    }

    private void ApplyCardFormMetrics(InlineRecordFormCard card, FormSession session)
    {
        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        bool android = DeviceInfo.Platform == DevicePlatform.Android;
        // A card that has not been measured yet reports width 0, so 420 stands in until
        // SizeChanged reports the real width. For example, a new card is first resolved for 420,
        // then again for its measured width.
        double reported = card.Width > 0 ? card.Width : 420;
        var metrics = FormMetricsDecision.Resolve(session.Kind, FormHostKind.SidePanel, m_currentPanes,
            layout.IsCompact, android, reported);
        card.ApplyMetrics(metrics);
    }

    private void OnCardFormSizeChanged(object? sender, EventArgs e)
    {
        // Events from a card that has since been replaced are ignored. Metrics are re-resolved
        // only while the active coordinator session is a discount-card one.
        if (sender is not InlineRecordFormCard card || card != m_cardFormCard)
            return;
        var session = InlineFormCoordinator.Current.Active;
        if (session?.RecordType == RecordType.DiscountCard)
        {
            ApplyCardFormMetrics(card, session);
        }
    }

    private void OnSidePanelModeChangedForCardForm(object? sender, EventArgs e)
    {
        // The local copy keeps the null check and the call on the same instance.
        var card = m_cardFormCard;
        if (card is not null)
            ApplyCardFormPresentation(card);
    }

    /// <summary>
    /// Dismissal first unhooks SizeChanged and, on Moved, saves the focused field so the next
    /// placement can restore it. Then it clears the card state and the header "+" toggle. Each
    /// reason then decides what the side panel shows.
    /// </summary>
    private void DismissCardForm(FormSession session, FormDismissReason reason)
    {
        var card = m_cardFormCard;
        if (card is not null)
        {
            card.SizeChanged -= OnCardFormSizeChanged;
            if (reason == FormDismissReason.Moved)
                session.LastFocusedFieldKey = card.GetFocusedFieldKey();
        }

        m_cardFormCard = null;
        m_cardFormToken = default;
        ItemsPane.SetAddRecordActive(false);

        switch (reason)
        {
            // Saved clears only the detail-card reference and leaves the panel for
            // RevealCardSavedAsync to refill with the saved card.
            case FormDismissReason.Saved:
                _cardPanelCard = null;
                break;

            // Destroyed empties and hides the panel, with nothing restored.
            case FormDismissReason.Destroyed:
                _cardPanelCard = null;
                ItemsPane.HideSidePanel();
                break;

            case FormDismissReason.Cancelled:
                // Cancelled either puts back the detail card that was open before or closes the
                // panel.
                RestorePanelAfterCardFormCancelled(session);
                break;

            case FormDismissReason.Moved:
                // Placement handoff.
                break;
        }

        // The layout pass runs for every reason, including Moved.
        ApplyLayout();
    }

    private void RestorePanelAfterCardFormCancelled(FormSession session)
    {
        // Only the listed triggers reopen the card that was open before a new-record form. Any
        // other trigger, such as Escape, and a missing or non-card previous record, close the
        // panel and clear the selection.
        if (session.Kind == FormKind.NewRecord)
        {
            // Auto-close keeps the previously open card chain's behavior.
            if (session.CloseTrigger is FormTrigger.SelectOtherRecord or FormTrigger.CloseButton
                or FormTrigger.Back or FormTrigger.RailSwitch)
            {
                if (session.PreviouslyOpenRecord is DiscountCard prev)
                {
                    ShowCardPanel(prev);
                    return;
                }
            }
            CloseCardPanelAfterForm();
            return;
        }

        // An edit that exited with CloseRecordCard closes the panel. Otherwise the edited record's
        // detail card comes back.
        if (session.EditExitKind == EditRecordExit.CloseRecordCard)
        {
            CloseCardPanelAfterForm();
            return;
        }
        if (session.Record is DiscountCard card)
            ShowCardPanel(card);
        else
            CloseCardPanelAfterForm();
    }

    // The open detail card must not survive the editing context it belonged to.
    private void CloseCardPanelAfterForm()
    {
        // Clears the focus target along with the card, because after a form there is no meaningful
        // element to return to.
        _cardPanelCard = null;
        _cardPanelReturnFocusTo = null;
        ItemsPane.HideSidePanel();
        // Clearing SelectedItem is what keeps the list from still showing the closed card as
        // selected.
        AdaptiveSessionState.Current.SelectedItem = null;
    }

    private async Task RevealCardSavedAsync(FormSession session, FormSaveResult result)
    {
        // Post-save: reopen the detail card for the saved record, clearing the
        // search when needed, then scroll to and highlight it.
        bool shown = false;
        // The finally block closes the panel when nothing was revealed and neither a detail card
        // nor a card form occupies it, so a failed or skipped reveal does not leave an empty
        // panel. For example, if the user switched to another category during the save,
        // sameContext is false and the panel is closed.
        try
        {
            var items = AdaptiveSessionState.Current.Items;
            // The reveal happens only in the Categories section with a discount-card list loaded
            // and a saved GUID reported.
            bool sameContext = result.SavedGuid is not null
                               && AdaptiveSessionState.Current.SelectedSection == ShellSection.Categories
                               && items is not null && items.IsCategoryDiscountCards;
            if (!sameContext || items is null)
                return;

            string guid = result.SavedGuid!;
            // The list is reloaded before the lookup so the saved card can be found in it.
            await items.ReloadAsync();
            var saved = items.Items.OfType<DiscountCard>().FirstOrDefault(c => c.GUID == guid);

            bool filtered = !string.IsNullOrEmpty(items.Query);
            // Only ClearSearchThenOpen and OpenInRecordPane lead to the card being shown; any
            // other action returns without a reveal.
            var action = PostSaveRevealDecision.Resolve(true, saved != null, filtered, true);
            if (action == PostSaveAction.ClearSearchThenOpen)
            {
                // The search is cleared and the list reloaded so that a card hidden by the filter
                // can be found again. The action then becomes OpenInRecordPane.
                ItemsPane.ClearSearchQuery();
                await items.ReloadAsync();
                saved = items.Items.OfType<DiscountCard>().FirstOrDefault(c => c.GUID == guid);
                action = PostSaveAction.OpenInRecordPane;
            }
            if (saved is null || action != PostSaveAction.OpenInRecordPane)
                return;

            ShowCardPanel(saved);
            shown = true;
            ItemsPane.ScrollToAndHighlight(saved);
            // The categories are reloaded after the reveal.
            await AdaptiveSessionState.Current.Categories.ReloadAsync();
        }
        finally
        {
            if (!shown && _cardPanelCard is null && m_cardFormCard is null)
                CloseCardPanelAfterForm();
        }
    }

    // ==================== Construction and lifecycle ====================

    private readonly ShowedPage _showedPage;
    /// <summary>
    /// Created in the constructor and exposed through AuthController for other callers.
    /// </summary>
    private AuthButtonController _authController;
    /// <summary>
    /// True while LayoutChanged and the two PropertyChanged handlers are attached. It stops
    /// OnAppearing from attaching them twice and OnDisappearing from removing them twice.
    /// </summary>
    private bool _isSubscribedToLayout;
    /// <summary>
    /// Makes Subscribe/UnsubscribeFromSubscriptionEvents idempotent. OnAppearing also reads it to
    /// tell whether events could have been missed while the page was hidden.
    /// </summary>
    private bool _isSubscribedToSubscriptionEvents;
    /// <summary>
    /// The items view model currently bound to ItemsPane. ApplyItemsPaneState compares against it
    /// by reference to decide whether to rebind and fire the appearing and disappearing callbacks.
    /// </summary>
    private ItemsViewModel? m_itemsPaneBoundContext;
    /// <summary>
    /// Whether the sections pane was visible after the last ApplyLayout. It drives the
    /// appear/disappear transitions and the focus handoff, and it stops resize handling while the
    /// pane is hidden.
    /// </summary>
    private bool m_sectionsPaneWasVisible;
    /// <summary>
    /// True while ItemsPane shows RecordPane as the detail under a row.
    /// </summary>
    private bool m_recordDetailShown;
    /// <summary>
    /// The last non-null selected category. It survives deselection so focus can return to that
    /// tile when the sections pane gives way to the grid.
    /// </summary>
    private Category? m_lastOpenedSection;
    /// <summary>
    /// Allows one post-login sync at a time; a second call waits for the first to finish.
    /// </summary>
    private readonly SemaphoreSlim _postLoginSyncLock = new(1, 1);
    /// <summary>
    /// The subscription id last applied. ApplySubscriptionState reloads the categories only when
    /// the current id differs, and null is stored as empty so that having no subscription compares
    /// equal.
    /// </summary>
    private string _appliedSubscriptionId = Subscriptions.Subscriptions.Instance.CurrentSubscriptionId ?? string.Empty;
    /// <summary>
    /// The pane count after it is clamped to the available width. Form metrics and pane modes use
    /// it, and it stays Single until the first ApplyLayout.
    /// </summary>
    private ContentPaneCount m_currentPanes = ContentPaneCount.Single;
    /// <summary>
    /// Not readonly because ReplaceRecordPane swaps in a new instance for every record shown.
    /// </summary>
    private RecordPaneView RecordPane = new();

    public AuthButtonController AuthController => _authController;

    /// <summary>
    /// The constructor's order matters. Bindings and hosts come first, then all event wiring.
    /// ApplyRailBand sets the rail column before RestoreSessionState runs ApplyLayout, because
    /// ApplyLayout reads that column's width.
    /// </summary>
    public AdaptiveShellPage(ShowedPage showedPage)
    {
        _showedPage = showedPage;
        InitializeComponent();

        ShellRoot.SizeChanged += OnShellRootSizeChanged;
        Loaded += OnShellLoaded;

        NavRail.BindingContext = AdaptiveSessionState.Current.Categories;
        CategoryGridPane.BindingContext = AdaptiveSessionState.Current.Categories;
        SectionsPane.BindingContext = AdaptiveSessionState.Current.Categories;
        TotpPane.BindingContext = AdaptiveSessionState.Current.Totp;
        SettingsPane.BindingContext = AdaptiveSessionState.Current.Settings;

        ItemsPane.Host = this;
        ItemsPane.SetInitialCheckValidPassword(true);
        TotpPane.Host = this;
        SettingsPane.Host = this;

        AnalyticsFunnel.MainShown();

        TotpPane.AddTotpRequested += OnAddTotpRequested;
        InitializeTotpPanel();

        WireRecordPane(RecordPane);
        ItemsPane.RecordSidePanelBackRequested += (_, _) => CloseCardPanel();
        ItemsPane.RecordSidePanelCloseRequested += (_, _) => CloseCardPanel();
        ItemsPane.RecordSidePanelEditRequested += OnCardPanelEditRequested;
        ItemsPane.RecordSidePanelMoreRequested += OnCardPanelMoreRequested;
        ItemsPane.CardPanelRecordDisappeared += (_, _) => CloseCardPanel();
        Overlay.DismissRequested += (_, _) => CloseOverlay();

        InitializeCardForm();
        InitializeTotpForm();

        CategoryGridPane.CategoryOpenRequested += OnCategoryOpenRequested;
        CategoryGridPane.CategoryEditRequested += OnCategoryEditRequested;
        CategoryGridPane.CategoryDeleteRequested += OnCategoryDeleteRequested;
        CategoryGridPane.AddCategoryRequested += OnAddCategoryRequested;
        SectionsPane.SectionOpenRequested += OnCategoryOpenRequested;
        SectionsPane.AddCategoryRequested += OnAddCategoryRequested;
        ItemsPane.HeaderEditSectionRequested += OnCategoryEditRequested;
        SectionsPane.CategoryEditRequested += OnCategoryEditRequested;
        SectionsPane.CategoryDeleteRequested += OnCategoryDeleteRequested;

        NavRail.SectionRequested += OnSectionRequested;
        NavRail.ChevronClicked += OnChevronClicked;
        NavRail.AuthClicked += OnAuthClicked;
        NavRail.SubscriptionBannerClicked += OnSubscriptionBannerClicked;
        NavRail.AppNameClicked += OnSubscriptionBannerClicked;
        NavRail.LockNowClicked += OnLockNowClicked;

        _authController = new AuthButtonController(this, nameof(AdaptiveShellPage),
            NavRail.SetAuthLoading, NavRail.UpdateAuthButtonUi);

        SubscribeToSubscriptionEvents();
        AdaptiveSessionState.Current.Categories.PropertyChanged += OnCategoriesViewModelPropertyChanged;
        AdaptiveSessionState.Current.PropertyChanged += OnSessionStatePropertyChanged;

        ApplyRailBand();
        RestoreSessionState();

        AdaptiveLayoutService.Current.LayoutChanged += OnAdaptiveLayoutChanged;
        // The flag is set after the three layout and session handlers are attached, so the first
        // OnAppearing does not attach them again.
        _isSubscribedToLayout = true;

        // The auth button and banner refresh are queued on the main thread rather than awaited in
        // the constructor.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await _authController.UpdateAuthButtonAsync();
            RefreshSubscriptionBanner();
        });
    }

    private void RestoreSessionState()
    {
        // A selected record from an earlier shell instance is not carried over. The rail and panes
        // are then laid out for the stored section.
        AdaptiveSessionState.Current.SelectedItem = null;
        var section = AdaptiveSessionState.Current.SelectedSection;
        NavRail.SetSelectedSection(section);
        ShowSection();
    }

    private void OnShellLoaded(object? sender, EventArgs e)
    {
        // The handler removes itself, so the post-login sync starts only on the first load. It
        // runs on the thread pool, and its errors are caught inside the method.
        Loaded -= OnShellLoaded;
        _ = Task.Run(async () => await RunPostLoginSyncAndRefreshAsync(true));
    }

    /// <summary>
    /// The semaphore serialises callers, and the finally block releases it even when RunAsync
    /// throws. A false result from PostLoginSubscriptionSync.RunAsync skips the settings sync. The
    /// callback passed in attaches the billing-init and error handlers, which detach themselves
    /// when either event fires.
    /// </summary>
    public async Task RunPostLoginSyncAndRefreshAsync(bool isAppLaunch = false)
    {
        await _postLoginSyncLock.WaitAsync();
        try
        {
            if (!await PostLoginSubscriptionSync.RunAsync(this, _authController, isAppLaunch, () =>
            {
                Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
                Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
            }))
                return;

            // As CategoryPage does: after the subscription step, the WebDAV sync when auto-sync is
            // on, here through Settings' Sync (it shows its result), with the settings as stored.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Settings are re-read before the auto-sync check so the check sees the values as
                // stored.
                AdaptiveSessionState.Current.Settings.InitData();
                if (AdaptiveSessionState.Current.Settings.IsAutoSync())
                    await SettingsPane.SyncAsync();
            });
        }
        catch (Exception ex)
        {
            // Failures are only traced and swallowed, so a failed sync does not crash the
            // fire-and-forget launch task.
            System.Diagnostics.Trace.WriteLine("[AdaptiveShellPage] Error in RunPostLoginSyncAndRefreshAsync: " + ex.Message);
        }
        finally
        {
            _postLoginSyncLock.Release();
        }
    }

    private void SubscribeToSubscriptionEvents()
    {
        // Repeated calls are no-ops, so handlers are never attached twice.
        if (_isSubscribedToSubscriptionEvents)
            return;

        _isSubscribedToSubscriptionEvents = true;
        Subscriptions.Subscriptions.Instance.EventSubscriptionSuccess += OnEventSubscriptionSuccess;
        Subscriptions.Subscriptions.UpdateSubscription += OnSubscriptionsUpdate;
    }

    private void UnsubscribeFromSubscriptionEvents()
    {
        // Does nothing unless attached, so an OnDisappearing without an earlier subscribe is
        // harmless.
        if (!_isSubscribedToSubscriptionEvents)
            return;

        _isSubscribedToSubscriptionEvents = false;
        Subscriptions.Subscriptions.Instance.EventSubscriptionSuccess -= OnEventSubscriptionSuccess;
        Subscriptions.Subscriptions.UpdateSubscription -= OnSubscriptionsUpdate;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // True when the page had detached from subscription events while hidden.
        // ApplySubscriptionState at the end then catches up on any change that was missed.
        bool resubscribed = !_isSubscribedToSubscriptionEvents;
        SubscribeToSubscriptionEvents();

        // Changes made while the page was hidden were not observed, so after the handlers are
        // reattached the rail and layout are recomputed and the add-record button is enabled
        // again.
        if (!_isSubscribedToLayout)
        {
            AdaptiveLayoutService.Current.LayoutChanged += OnAdaptiveLayoutChanged;
            AdaptiveSessionState.Current.Categories.PropertyChanged += OnCategoriesViewModelPropertyChanged;
            AdaptiveSessionState.Current.PropertyChanged += OnSessionStatePropertyChanged;
            _isSubscribedToLayout = true;

            ApplyRailBand();
            // The check is skipped while the catalog is loading, because a half-loaded list could
            // make the open category look missing. The end of the load runs it through
            // OnCategoriesViewModelPropertyChanged.
            if (!AdaptiveSessionState.Current.Categories.IsBusy)
                HandleOpenCategoryDisappearanceIfNeeded();
            ApplyLayout();
            ItemsPane.SetAddRecordInteractionEnabled(true);
        }

        var categories = AdaptiveSessionState.Current.Categories;
        // An empty catalog that is not already loading starts a load.
        if (categories.Categories.Count == 0 && !categories.IsBusy)
            categories.LoadItemsCommand.Execute(null);

        if (AdaptiveSessionState.Current.SelectedSection == ShellSection.Totp && TotpPane.IsVisible)
            TotpPane.OnPaneAppearing();
        // Likewise Settings, whose account tile shows the state a page over it (sign-in, sign-in
        // methods) may have changed.
        if (AdaptiveSessionState.Current.SelectedSection == ShellSection.Settings && SettingsPane.IsVisible)
            SettingsPane.OnPaneAppearing();

        // As the compact CategoryPage: the rail's account button follows a sign-in or sign-out
        // made on a page over the shell, with a spinner left by a flow while hidden cleared first.
        if (_authController.IsAuthInProgress)
            _authController.SetAuthButtonLoading(false);
        // Not awaited, so appearing does not wait on the auth check.
        _ = _authController.UpdateAuthButtonAsync();

        // Opens a pending autofill save, if the app holds one, as a new password form.
        _ = TryOpenPendingAutofillSaveAsync();
        // Toast is registered each time the page appears and unregistered when it disappears.
        CopyNotifier.Register(Toast);

        if (resubscribed)
            ApplySubscriptionState();
    }

    /// <summary>
    /// Detaches what OnAppearing attaches and tells every pane it is going away. Clearing
    /// m_itemsPaneBoundContext makes the next ApplyLayout rebind ItemsPane and fire its appearing
    /// callback again.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        if (_isSubscribedToLayout)
        {
            AdaptiveLayoutService.Current.LayoutChanged -= OnAdaptiveLayoutChanged;
            AdaptiveSessionState.Current.Categories.PropertyChanged -= OnCategoriesViewModelPropertyChanged;
            AdaptiveSessionState.Current.PropertyChanged -= OnSessionStatePropertyChanged;
            _isSubscribedToLayout = false;
        }

        UnsubscribeFromSubscriptionEvents();
        CopyNotifier.Unregister(Toast);

        SectionsPane.OnPaneDisappearing();
        ItemsPane.OnPaneDisappearing();
        m_itemsPaneBoundContext = null;
        TotpPane.OnPaneDisappearing();
        SettingsPane.OnPaneDisappearing();
        SupportPane.OnPaneDisappearing();
    }

    // ==================== Sections and layout ====================

    private void OnSectionRequested(object? sender, ShellSection section)
    {
        // A second tap on Categories closes the open category.
        if (section == ShellSection.Categories
            && AdaptiveSessionState.Current.SelectedSection == ShellSection.Categories)
        {
            // The section stays on Categories; only the open category closes, after the
            // coordinator lets any open form go.
            _ = CloseOpenCategoryAsync();
            return;
        }

        // A switch of section does not consult the form coordinator here; ApplyLayout hides the
        // panes that belong to other sections.
        AdaptiveSessionState.Current.SelectedSection = section;
        NavRail.SetSelectedSection(section);
        ShowSection();
    }

    private void ShowSection()
    {
        // Every section change is a full layout pass.
        ApplyLayout();
    }

    /// <summary>
    /// OnPaneAppearing fires only on a hidden-to-visible change and only after IsVisible is set.
    /// OnPaneDisappearing fires only on a visible-to-hidden change and before hiding. The caller
    /// supplies the previous state.
    /// </summary>
    private void SetPaneVisible(IPaneView pane, bool visible, bool wasVisible)
    {
        // The cast throws for any IPaneView that is not a View.
        var view = (View)pane;
        if (visible)
        {
            view.IsVisible = true;
            if (!wasVisible)
                pane.OnPaneAppearing();
        }
        else
        {
            if (wasVisible)
                pane.OnPaneDisappearing();
            view.IsVisible = false;
        }
    }

    private double ResolveSectionsPaneWidth(double railWidth)
    {
        // Starts from the guard width for the current pane count, and AlignSectionsPaneWithGrid
        // may then replace it.
        double width = ShellPaneWidthGuard.SectionsPaneWidth(m_currentPanes);
        AlignSectionsPaneWithGrid(railWidth, ref width);
        return width;
    }

    private void AlignSectionsPaneWithGrid(double railWidth, ref double sectionsPaneWidth)
    {
        // Before the first layout pass ShellRoot has no real width, so the layout service's last
        // reported width is used. If the shell is no wider than the rail, the guard width is kept.
        double shellWidth = ShellRoot.Width > 0 ? ShellRoot.Width : AdaptiveLayoutService.Current.LastWidthDip;
        if (shellWidth <= railWidth)
            return;

        // The pane width comes from the space right of the rail. For example, a 1200-wide shell
        // with a 64-wide rail resolves from 1136. The tile inset is passed to the sections pane as
        // well.
        var metrics = SectionsColumnDecision.Resolve(shellWidth - railWidth, 16, 4);
        sectionsPaneWidth = metrics.PaneWidth;
        SectionsPane.AlignWithGrid(metrics.TileInset, 16);
    }

    private void OnShellRootSizeChanged(object? sender, EventArgs e)
    {
        // Resizes are ignored while the sections pane is hidden, because its column is then 0
        // wide.
        if (!m_sectionsPaneWasVisible)
            return;

        // Column 0 holds the rail width that ApplyRailBand set.
        double width = ResolveSectionsPaneWidth(ShellRoot.ColumnDefinitions[0].Width.Value);
        // A resize that leaves the computed width unchanged (within 0.01) does not rewrite the
        // column.
        if (Math.Abs(ShellRoot.ColumnDefinitions[1].Width.Value - width) > 0.01)
            ShellRoot.ColumnDefinitions[1].Width = new GridLength(width);
    }

    /// <summary>
    /// Recomputes the whole shell from the current state. It clamps the pane count to the width,
    /// resolves the categories placement, sizes the sections column and then sets each pane's
    /// visibility. It also handles focus handoff, binds the items pane, shows or hides the record
    /// detail, and updates pane modes. The coordinator is notified last so forms can re-place
    /// themselves.
    /// </summary>
    private void ApplyLayout()
    {
        var layoutService = AdaptiveLayoutService.Current;
        double railWidth = ShellRoot.ColumnDefinitions[0].Width.Value;
        // The layout's pane count is clamped to what fits beside the rail, so later steps and form
        // metrics use the reduced count.
        m_currentPanes = ShellPaneWidthGuard.ClampToAvailableWidth(layoutService.CurrentLayout.Panes,
            layoutService.LastWidthDip, railWidth);

        var state = AdaptiveSessionState.Current;
        var section = state.SelectedSection;
        bool categoriesActive = section == ShellSection.Categories;
        var placement = CategoriesSectionLayoutDecision.Resolve(categoriesActive, m_currentPanes,
            state.IsCategorySectionOpen, state.SelectedCategory is not null);

        // Focus handoff between the category grid and the sections pane.
        bool sectionsPaneLosesFocus = m_sectionsPaneWasVisible && !placement.ShowSectionsPane && IsFocusWithin(SectionsPane);
        bool gridToSections = CategoryGridPane.IsVisible && !placement.ShowCategoryGrid && placement.ShowSectionsPane;
        bool sectionsToGrid = m_sectionsPaneWasVisible && !placement.ShowSectionsPane && placement.ShowCategoryGrid;
        // Grid to sections focuses the selected category in the sections pane. Sections to grid
        // focuses the last opened category tile in the grid.
        Category? focusTarget = gridToSections ? state.SelectedCategory : sectionsToGrid ? m_lastOpenedSection : null;
        // Updated only after focusTarget has read the old value, because sectionsToGrid depends on
        // it.
        m_lastOpenedSection = state.SelectedCategory ?? m_lastOpenedSection;

        double sectionsWidth = placement.ShowSectionsPane ? ResolveSectionsPaneWidth(railWidth) : 0;
        // A hidden sections pane gets a 0-wide column.
        ShellRoot.ColumnDefinitions[1].Width = new GridLength(sectionsWidth);
        InvalidateNativeShellLayout();

        // SetPaneVisible needs the old m_sectionsPaneWasVisible, so the field is updated only
        // afterwards.
        SetPaneVisible(SectionsPane, placement.ShowSectionsPane, m_sectionsPaneWasVisible);
        m_sectionsPaneWasVisible = placement.ShowSectionsPane;
        CategoryGridPane.IsVisible = placement.ShowCategoryGrid;

        // Only the Content state passes the items list; the Hint and Hidden states get null.
        var items = placement.ItemsPane == ItemsPaneState.Content ? state.Items : null;
        ApplyItemsPaneState(placement.ItemsPane, items);

        // These panes pass their own IsVisible as the previous state, because no tracking field
        // exists for them.
        SetPaneVisible(TotpPane, section == ShellSection.Totp, TotpPane.IsVisible);
        SetPaneVisible(SettingsPane, section == ShellSection.Settings, SettingsPane.IsVisible);
        SetPaneVisible(SupportPane, section == ShellSection.Support, SupportPane.IsVisible);
        // Runs after ItemsPane's visibility is set, because the record detail requires a visible
        // ItemsPane.
        ApplyRecordPaneState(categoriesActive);

        if (focusTarget is not null)
        {
            if (gridToSections)
                SectionsPane.FocusSection(focusTarget);
            else
                CategoryGridPane.FocusCategory(focusTarget);
        }
        else if (sectionsPaneLosesFocus)
        {
            // Focus that was inside the vanished sections pane moves to the items pane if it is
            // visible, otherwise to the grid.
            if (ItemsPane.IsVisible)
                ItemsPane.RequestFocus();
            else if (CategoryGridPane.IsVisible)
                CategoryGridPane.RequestFocus();
        }

        ItemsPane.ApplyPaneMode(m_currentPanes);
        TotpPane.ApplyPaneMode(m_currentPanes);
        InlineFormCoordinator.Current.NotifyLayoutChanged();
    }

    /// <summary>
    /// There are three outcomes. Hidden unbinds and hides the pane. Hint, or Content without a
    /// list, unbinds and shows the select-a-category hint. Content with a list shows the pane.
    /// OnPaneDisappearing fires only if a list was bound.
    /// </summary>
    private void ApplyItemsPaneState(ItemsPaneState state, ItemsViewModel? content)
    {
        if (state == ItemsPaneState.Hidden)
        {
            if (m_itemsPaneBoundContext is not null)
            {
                ItemsPane.OnPaneDisappearing();
                m_itemsPaneBoundContext = null;
            }
            ItemsPane.IsVisible = false;
            return;
        }

        if (state == ItemsPaneState.Hint || content is null)
        {
            if (m_itemsPaneBoundContext is not null)
            {
                ItemsPane.OnPaneDisappearing();
                m_itemsPaneBoundContext = null;
            }
            ItemsPane.SetSelectCategoryHintVisible(true);
            ItemsPane.IsVisible = true;
            return;
        }

        ItemsPane.SetSelectCategoryHintVisible(false);
        ItemsPane.IsVisible = true;
        // The pane is rebound only when the list instance changes, so repeated layout passes do
        // not restart its appearing logic.
        if (!ReferenceEquals(m_itemsPaneBoundContext, content))
        {
            if (m_itemsPaneBoundContext is not null)
                ItemsPane.OnPaneDisappearing();
            // The header is set before BindingContext and OnPaneAppearing, so the pane appears
            // with the right category.
            ItemsPane.SetHeaderCategory(AdaptiveSessionState.Current.SelectedCategory);
            ItemsPane.BindingContext = content;
            ItemsPane.OnPaneAppearing();
            m_itemsPaneBoundContext = content;
        }
    }

    private void ApplyRecordPaneState(bool categoriesSectionActive)
    {
        var selected = AdaptiveSessionState.Current.SelectedItem;
        // A card panel whose selection was cleared by another path is dismissed during the next
        // layout pass.
        if (_cardPanelCard is not null && selected is null)
            DismissCardPanel();

        // Only record types whose host decision is UnderRow use the record pane; side panel types
        // are left to the card panel.
        bool hostedInRecordPane = selected is not null
                                  && RecordTypeMapping.Resolve(selected) is { } type
                                  && RecordHostDecision.Resolve(type) == RecordHostKind.UnderRow;

        // The detail shows only in the Categories section, for an UnderRow record, with content
        // loaded and the items pane visible.
        bool show = categoriesSectionActive && hostedInRecordPane && RecordPane.HasContent && ItemsPane.IsVisible;
        if (!show)
        {
            if (m_recordDetailShown)
            {
                m_recordDetailShown = false;
                ItemsPane.HideRecordDetail();
                // A record that is still selected keeps its pane content while hidden, for example
                // during a visit to Settings, so it can come back. Only a cleared selection fires
                // OnPaneDisappearing.
                if (selected is null)
                    RecordPane.OnPaneDisappearing();
            }
            return;
        }

        m_recordDetailShown = true;
        // Called on every layout pass while the detail shows, not only on the first.
        ItemsPane.ShowRecordDetail(selected, RecordPane);
    }

    // ==================== Record pane ====================

    bool IRecordPaneHost.TryShowRecordInPane(BaseItem item, bool editMode)
    {
        // Records hosted in the side panel open there only as discount cards; any other side panel
        // type returns false without being shown.
        if (RecordTypeMapping.Resolve(item) is { } type
            && RecordHostDecision.Resolve(type) == RecordHostKind.SidePanel)
        {
            if (item is DiscountCard card)
            {
                ShowCardPanel(card);
                return true;
            }
            return false;
        }

        // A null content from the factory means the record cannot be shown, and the current pane
        // stays as it was.
        var content = RecordPaneContentFactory.Create(item, editMode, this);
        if (content is null)
            return false;

        // The old pane is detached and notified before the new one receives content.
        ReplaceRecordPane();
        RecordPane.ShowContent(content, item);
        // SelectedItem is set after the content, so the layout pass sees RecordPane.HasContent.
        AdaptiveSessionState.Current.SelectedItem = item;
        ApplyLayout();
        return true;
    }

    async Task IRecordPaneHost.CloseRecordInPaneAsync()
    {
        var selected = AdaptiveSessionState.Current.SelectedItem;
        var active = InlineFormCoordinator.Current.Active;
        // An edit of the same record, matched by GUID with ordinal comparison, is closed through
        // the coordinator with CloseButton, so the coordinator handles its close rather than this
        // method clearing the selection directly.
        if (active is not null && active.Kind == FormKind.EditRecord && selected is not null
            && string.Equals(active.RecordGuid, selected.GUID, StringComparison.Ordinal))
        {
            // An open edit of this record closes through the coordinator.
            await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CloseButton);
            return;
        }

        CloseOpenRecord();
    }

    private void CloseOpenRecord()
    {
        // With no selection there is nothing to close, and the layout pass is skipped.
        if (AdaptiveSessionState.Current.SelectedItem is null)
            return;

        AdaptiveSessionState.Current.SelectedItem = null;
        ApplyLayout();
    }

    private void OnRecordPaneCloseRequested(object? sender, EventArgs e)
        => CloseOpenRecord();

    private void WireRecordPane(RecordPaneView pane)
    {
        pane.CloseRequested += OnRecordPaneCloseRequested;
        pane.LayoutInvalidated += OnRecordPaneLayoutInvalidated;
    }

    private void OnRecordPaneLayoutInvalidated(object? sender, EventArgs e)
    {
        // Invalidations from a pane that ItemsPane does not currently host, such as a replaced
        // one, are ignored.
        if (sender is RecordPaneView pane && ItemsPane.IsRecordDetailView(pane))
            ItemsPane.RefreshRecordDetail();
    }

    private void ReplaceRecordPane()
    {
        // The old pane's handlers are detached and it is told it is disappearing, so it can no
        // longer close the record or refresh the detail.
        var old = RecordPane;
        old.CloseRequested -= OnRecordPaneCloseRequested;
        old.LayoutInvalidated -= OnRecordPaneLayoutInvalidated;
        old.OnPaneDisappearing();

        RecordPane = new RecordPaneView();
        WireRecordPane(RecordPane);
    }

    // ==================== Card panel ====================

    private void ShowCardPanel(DiscountCard card, VisualElement? returnFocusTo = null)
    {
        // A fresh view is built for every card shown. Its cashier request acts on whatever card
        // _cardPanelCard holds when the request arrives.
        var view = new DiscountCardRecordView();
        view.Bind(card);
        view.ShowToCashierRequested += OnCardPanelShowToCashierRequested;
        view.OnPaneAppearing();

        _cardPanelCard = card;
        _cardPanelReturnFocusTo = returnFocusTo;
        // Selecting the card keeps SelectedItem in line with the panel, which ApplyRecordPaneState
        // relies on.
        AdaptiveSessionState.Current.SelectedItem = card;

        ItemsPane.ShowSidePanel(view, card.Text, true, AppResource.CardEdit, true);
        ItemsPane.SidePanelEditEnabled = true;
        ApplyLayout();
    }

    private void CloseCardPanel()
    {
        if (_cardPanelCard is null)
            return;

        // The focus target is read before DismissCardPanel clears it. It is focused only after the
        // layout pass, once the panel is gone.
        var returnFocus = _cardPanelReturnFocusTo;
        DismissCardPanel();
        AdaptiveSessionState.Current.SelectedItem = null;
        ApplyLayout();
        returnFocus?.Focus();
    }

    /// <summary>
    /// Leaves the selection and the layout to the caller; ApplyRecordPaneState calls it from inside
    /// a layout pass.
    /// </summary>
    private void DismissCardPanel()
    {
        _cardPanelCard = null;
        _cardPanelReturnFocusTo = null;
        ItemsPane.HideSidePanel();
    }

    private async void OnCardPanelEditRequested(object? sender, EventArgs e)
    {
        var card = _cardPanelCard;
        if (card is null)
            return;

        // The edit opens through the coordinator with origin SidePanelEditButton, which
        // RestoreFocusToOrigin uses to send focus back to the panel's Edit button.
        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.EditRecord, RecordType.DiscountCard, null, card, FormOrigin.SidePanelEditButton, this, this));
    }

    private async void OnCardPanelMoreRequested(object? sender, EventArgs e)
    {
        if (_cardPanelCard is null)
            return;

        var card = _cardPanelCard;
        bool confirmed = await FormDialogService.ConfirmAsync(this, AppResource.ItemDeleteTitle,
            AppResource.ItemDeleteQ, AppResource.ItemDeleteOK, AppResource.ItemDeleteCancel);
        // The panel may have switched to another card while the dialog was open.
        if (!confirmed || !ReferenceEquals(_cardPanelCard, card))
            return;

        // A separate view model over the stored card performs the removal, and the panel closes
        // afterwards.
        var viewModel = new DiscountCardDetailViewModel(card, false, null);
        await viewModel.RemoveItem();
        CloseCardPanel();
    }

    private void OnCardPanelShowToCashierRequested(object? sender, EventArgs e)
    {
        if (_cardPanelCard is not null)
            _ = ShowCardCashierAsync(_cardPanelCard);
    }

    public async Task ShowCardCashierAsync(DiscountCard card)
    {
        // Any open overlay blocks the cashier view.
        if (Overlay.IsOpen)
            return;

        var view = new CashierCardView();
        view.CloseRequested += (_, _) => CloseOverlay();
        view.CopyNumberRequested += async (_, number) =>
        {
            // The card number goes through SecureClipboardService, and the toast confirms the
            // copy.
            await SecureClipboardService.CopySecretAsync(number, string.Empty, 0);
            CopyNotifier.Show(AppResource.CardNumberCopied);
        };

        // The card data is loaded before the overlay opens, so the view is shown already filled.
        await view.LoadAsync(card);
        ShowOverlay(view, OverlayKind.Cashier, view.FocusTarget);
    }
}
