/*
 * Keeps the shell in step with session and catalog changes. It handles opening, closing, editing,
 * deleting and adding categories, rail clicks, subscription events, the back button and the modal
 * overlay. When the catalog finishes a load, the selected category is rebound, a category that
 * disappeared is closed, and the panes refresh. Layout-service changes resize the rail column and
 * rerun ApplyLayout. Back presses go through ShellBackDecision, which picks the overlay, a form, a
 * side panel, an open record or the open category. The billing-init and error handlers are
 * attached before a subscription window is shown, and both detach when either event fires.
 */
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using ShellSection = jalsaTix.Services.Layout.ShellSection;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.Vault;
using jalsaTix.Subscriptions;
using jalsaTix.ViewModels;
using jalsaTix.Views.Shell;
using System.ComponentModel;

namespace jalsaTix.Views;

// Session state, navigation, lifecycle and layout of the adaptive shell.
// Mirrors AdaptiveShellPageTotp.cs and AdaptiveShellPageForms.cs: the card
// chain, the list/open-item machinery, presenter wiring and subscription
// bootstrap live in the page partial.
public partial class AdaptiveShellPage
{
    private void OnSessionStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedItem changes trigger a layout pass here.
        if (e.PropertyName == nameof(AdaptiveSessionState.SelectedItem))
            ApplyLayout();
    }

    private void OnCategoriesViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsBusy changes matter. Off the main thread the handler re-queues itself there,
        // because everything below touches views.
        if (e.PropertyName != nameof(CategoryViewModel.IsBusy))
            return;

        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(() => OnCategoriesViewModelPropertyChanged(sender, e));
            return;
        }
        if (AdaptiveSessionState.Current.Categories.IsBusy)
            return; // the load is starting; its end rebinds

        // The selection is rebound to the reloaded catalog before the disappearance check, so the
        // check compares against fresh instances.
        AdaptiveSessionState.Current.RebindSelectedCategory(AdaptiveSessionState.Current.Categories.Categories);
        HandleOpenCategoryDisappearanceIfNeeded();

        SectionsPane.RefreshSelection();
        ItemsPane.SetHeaderCategory(AdaptiveSessionState.Current.SelectedCategory);
        // Catalog rebound: refresh the form-mode rows.
        SectionsPane.RefreshFormModeRows();
        CategoryGridPane.RefreshFormModeRows();
        ApplyLayout();
    }

    // The open category disappeared from the catalog: its items list closes
    // and, in a single-pane layout, the category is deselected too.
    private void HandleOpenCategoryDisappearanceIfNeeded()
    {
        // Lookup is by GUID, so a category that was reloaded as a new instance with the same GUID
        // still counts as present.
        var state = AdaptiveSessionState.Current;
        var selected = state.SelectedCategory;
        if (selected is null)
            return;
        if (state.Categories.Categories.Any(c => c.GUID == selected.GUID))
            return;

        // The items list closes in every layout. A single pane also deselects the category
        // entirely, while multiple panes keep the section open without a selection.
        state.ReplaceItems(null);
        if (m_currentPanes == ContentPaneCount.Single)
            _ = state.TrySelectCategoryAsync(null, this);
        else
            state.ClearSelectedCategoryKeepingSectionOpen();
    }

    private static bool IsFocusWithin(VisualElement root)
    {
        // Checks the root itself, then every visual descendant, for keyboard focus.
        if (root.IsFocused)
            return true;

        if (root is not IVisualTreeElement visualRoot)
            return false;

        foreach (var descendant in visualRoot.GetVisualTreeDescendants())
        {
            if (descendant is VisualElement element && element.IsFocused)
                return true;
        }

        return false;
    }

    private async void OnCategoryOpenRequested(object? sender, Category category)
    {
        // Tap on the already-open category collapses it.
        if (ReferenceEquals(category, AdaptiveSessionState.Current.SelectedCategory))
        {
            _ = CloseOpenCategoryAsync();
            return;
        }

        // An open form can veto the switch, for example when the user keeps unsaved changes.
        if (!await InlineFormCoordinator.Current.RequestLeaveAsync(FormTrigger.SelectOtherSection))
            return;

        // A declined selection refreshes the sections pane so it highlights the category that is
        // still selected.
        if (!await AdaptiveSessionState.Current.TrySelectCategoryAsync(category, this))
        {
            SectionsPane.RefreshSelection();
            return;
        }

        // Every open creates a new items list, which makes ApplyItemsPaneState rebind the pane.
        var itemsViewModel = new ItemsViewModel(category.GUID, category.Name, false);
        AdaptiveSessionState.Current.ReplaceItems(itemsViewModel);
        ApplyLayout();
        jalsaTix.Services.AnalyticsService.TrackItemsPage(category.Name);
    }

    // Shared Back and click-to-collapse close path: leave any open form,
    // then clear the selected category and its items list.
    private async Task CloseOpenCategoryAsync()
    {
        // With no category open there is nothing to close, and the coordinator is not asked.
        if (AdaptiveSessionState.Current.SelectedCategory is null)
            return;
        if (!await InlineFormCoordinator.Current.RequestLeaveAsync(FormTrigger.SelectOtherSection))
            return;

        // The result of the deselection is not checked; the items list is cleared and the layout
        // rerun either way.
        await AdaptiveSessionState.Current.TrySelectCategoryAsync(null, this);
        AdaptiveSessionState.Current.ReplaceItems(null);
        ApplyLayout();
    }

    private async void OnCategoryEditRequested(object? sender, Category category)
    {
        // The callback shows the subscription popup when the service calls for it.
        await SectionCommandService.EditAsync(category, this, this, FormOrigin.SectionRowEdit,
            () => { ShowSubscriptionPopup(); return Task.CompletedTask; });
    }

    private async void OnCategoryDeleteRequested(object? sender, Category category)
    {
        await SectionCommandService.DeleteAsync(category,
            AdaptiveSessionState.Current.Categories.DataStore, this,
            () => { ShowSubscriptionPopup(); return Task.CompletedTask; });
    }

    private async void OnAddCategoryRequested(object? sender, EventArgs e)
    {
        // Add hands off to the subscription offer popup instead of the general subscription popup.
        await SectionCommandService.AddAsync(this, this, FormOrigin.AddSectionRow,
            () => ShowAddCategorySubscriptionOfferAsync());
    }

    // Section-limit 'Add' handoff to the subscriptions window.
    private Task ShowAddCategorySubscriptionOfferAsync()
    {
        // The popup's static IsVisible flag keeps a second offer popup from opening over the
        // first.
        if (!jalsaTix.Views.Popups.AddCategorySubscriptionPopup.IsVisible)
        {
            var popup = new jalsaTix.Views.Popups.AddCategorySubscriptionPopup();
            popup.GoToSubscriptionClicked += OnSelectSubscriptionPopup;
            this.ShowPopup(popup);
        }
        return Task.CompletedTask;
    }

    private async void ShowSubscriptionPopup()
    {
        // The handlers are attached before the subscription window opens, so billing-init or error
        // events from that flow reach this page.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;

        await SubscriptionView.CheckAndShowSubscription(this);
    }

    internal async void OnSelectSubscriptionPopup(object? sender, EventArgs e)
    {
        // The offer popup closes before the subscription window opens.
        await this.ClosePopupAsync();

        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;

        await SubscriptionView.CheckAndShowSubscription(this);
    }

    private void OnChevronClicked(object? sender, EventArgs e)
        => AdaptiveLayoutService.Current.RailCollapsedByUser = !AdaptiveLayoutService.Current.RailCollapsedByUser;

    private async void OnAuthClicked(object? sender, EventArgs e)
    {
        // Clicks are ignored while an auth flow is running.
        if (_authController.IsAuthInProgress)
            return;

        // A signed-in user clicking the account button is sent to the subscription window instead.
        if (await _authController.IsAnyAuthenticatedAsync())
        {
            OnSubscriptionBannerClicked(sender, e);
            return;
        }

        // The clicked element is passed along as the anchor for the auth flow.
        await _authController.OnAuthClickedAsync(sender as VisualElement);
    }

    private async void OnSubscriptionBannerClicked(object? sender, EventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;

        await SubscriptionView.CheckAndShowSubscription(this, true);
    }

    private async void OnLockNowClicked(object? sender, EventArgs e)
        => await VaultLockService.LockAsync(LockReason.Manual);

    private void OnAdaptiveLayoutChanged(object? sender, AdaptiveLayoutChangedEventArgs e)
    {
        // The rail band is applied first, because ApplyLayout reads the rail column width.
        ApplyRailBand();
        ApplyLayout();
    }

    // The rail column is wide while the rail pops over, icon-wide otherwise.
    private void ApplyRailBand()
    {
        var layoutService = AdaptiveLayoutService.Current;
        var layout = layoutService.CurrentLayout;
        var panes = layout.RailBand;
        // The column width follows the effective rail state: 232 for the labeled rail, and the
        // icon width for any other state.
        var effective = layoutService.EffectiveRail;
        ((ColumnDefinition)ShellRoot.ColumnDefinitions[0]).Width = new GridLength(effective switch
        {
            NavRailState.LabeledRail => 232d, // full width for label display
            _ => OnPlatformIconWidth()
        });
        // The rail receives the band, the effective state and the user's collapse flag.
        NavRail.ApplyRailBand(panes, effective, layoutService.RailCollapsedByUser);
        InvalidateNativeShellLayout();
    }

    // Invalidate the native measure of the shell grid and the rail after a
    // column width change.
    private void InvalidateNativeShellLayout()
    {
        (ShellRoot.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement)?.InvalidateMeasure();
        (NavRail.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement)?.InvalidateMeasure();
    }

    private static double OnPlatformIconWidth()
    {
        // The same icon-column width on every platform.
        return 64;
    }

    private void OnEventSubscriptionSuccess(object? sender, EventArgs e)
    {
        // The sync is started without being awaited, and the banner refresh runs right away.
        new SubscriptionSyncService().SyncAsync();
        RefreshSubscriptionBanner();
    }

    // Subscriptions.UpdateSubscription fired: the banner and any
    // subscription-gated feature follow the new state.
    private void OnSubscriptionsUpdate(object? sender, EventArgs e)
        => ApplySubscriptionState();

    /// <summary>
    /// Refreshes the banner, reloads the catalog when the subscription id changed, refreshes a
    /// visible TOTP pane and re-raises the settings properties. For example, going from no
    /// subscription ("") to a purchased id reloads once, and a repeated update with the same id
    /// does not reload again.
    /// </summary>
    private void ApplySubscriptionState()
    {
        RefreshSubscriptionBanner();

        // A changed subscription reloads the categories.
        var subscriptionId = Subscriptions.Subscriptions.Instance.CurrentSubscriptionId ?? string.Empty;
        if (!string.Equals(subscriptionId, _appliedSubscriptionId, StringComparison.Ordinal))
        {
            _appliedSubscriptionId = subscriptionId;
            AdaptiveSessionState.Current.Categories.LoadItemsCommand.Execute(null);
        }

        // A visible TOTP pane is refreshed through its appearing callback.
        if (TotpPane.IsVisible)
            TotpPane.OnPaneAppearing();

        // The TOTP filter-row button follows the flipping feature gate.
        AdaptiveSessionState.Current.Settings.RaiseAllProperties();
    }

    private void RefreshSubscriptionBanner()
    {
        // The banner text comes from the subscription item that matches the promo product id.
        var promoSubscriptionId = Subscriptions.Subscriptions.Instance.GetPromoSubscriptionId();

        var promoSubscription = new SubscriptionsViewModel().GetSubscriptionItemsByProductId(promoSubscriptionId);
        AdaptiveSessionState.Current.Categories.UpdateSubscriptionBannerText(promoSubscription);
        AdaptiveSessionState.Current.Categories.SubscriptionNameChanged();
    }

    /// <summary>
    /// The explicit interface members forward to the private handlers, so the same delegate is
    /// attached and detached.
    /// </summary>
    void ISubscriptionPage.OnEventSubscriptionError(object? sender, EventArgs e)
        => OnEventSubscriptionError(sender, e);

    void ISubscriptionPage.OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
        => OnEventInitBillingRuStoreSuccess(sender, e);

    private void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        // Detaches both handlers and unregisters auto-sync.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
        SubscriptionSyncService.UnregisterAutoSync();
    }

    private void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        // Success only detaches both handlers.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }

    protected override bool OnBackButtonPressed()
    {
        // The Totp pane owns the shared section's side panel and inline form.
        var originArea = FormPlacementDecision.ResolveOwnerArea(InlineFormCoordinator.Current.Active?.RecordType);
        // The back key belongs to the open form only while the shell shows the section that owns
        // it. For example, a TOTP form while Settings is selected does not take the back press.
        var formOwnsBack = InlineFormCoordinator.Current.IsOpen
            && AdaptiveSessionState.Current.SelectedSection == (originArea == FormOwnerArea.Totp ? ShellSection.Totp : ShellSection.Categories);

        bool recordDetailOpen = AdaptiveSessionState.Current.SelectedSection == ShellSection.Categories
                                && AdaptiveSessionState.Current.SelectedItem is not null;
        bool categoryOpen = AdaptiveSessionState.Current.SelectedSection == ShellSection.Categories
                            && AdaptiveSessionState.Current.SelectedCategory is not null;

        switch (ShellBackDecision.Resolve(Overlay.IsOpen, formOwnsBack, IsSidePanelOpen, recordDetailOpen, categoryOpen))
        {
            case ShellBackAction.CloseOverlay:
                // Overlay content that handles back itself, such as an inner step, keeps the
                // overlay open.
                if (Overlay.OverlayContent is IOverlayBackHandler handler && handler.TryHandleBack())
                    return true; // handled internally
                CloseOverlay();
                return true;
            case ShellBackAction.CloseForm:
                // Through the coordinator so a dirty form asks first.
                _ = InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.Back);
                return true;
            case ShellBackAction.CloseSidePanel:
                // Totp section pops its side panel, Records section its card panel.
                if (IsTotpSectionActive)
                    CloseTotpPanel();
                else
                    CloseCardPanel();
                return true;
            case ShellBackAction.BackToOverview:
                _ = CloseOpenCategoryAsync();
                return true;
            case ShellBackAction.CloseRecord:
                CloseOpenRecord();
                return true;
            default:
                // Anything the decision does not claim goes to the platform default.
                return base.OnBackButtonPressed();
        }
    }

    // ==================== Side panel ====================

    private bool IsSidePanelOpen
        => IsTotpSectionActive ? IsTotpPanelOpen : ItemsPane.IsSidePanelVisible;

    /// <summary>
    /// Reports any overlay or either side panel, whichever section is shown.
    /// </summary>
    public bool IsSidePanelOrOverlayOpen
        => Overlay.IsOpen || ItemsPane.IsSidePanelVisible || IsTotpPanelOpen;

    // ==================== Modal overlay ====================

    // The owning window's modal host: covers the shell.
    public void ShowOverlay(View content, OverlayKind kind, VisualElement? returnFocusTo)
    {
        // The siblings are disabled before the overlay shows and re-enabled only after it closes.
        SetShellSiblingsEnabled(false);
        Overlay.Show(content, kind, returnFocusTo);
    }

    public void CloseOverlay()
    {
        Overlay.Close();
        SetShellSiblingsEnabled(true);
    }

    // Keep shell siblings out of the accessibility tree while the overlay
    // owns the modal context.
    private void SetShellSiblingsEnabled(bool enabled)
    {
        // Every ShellRoot child except the overlay and the toast is disabled and removed from the
        // accessible tree, so the toast stays visible to assistive tools.
        foreach (var child in ShellRoot.Children)
        {
            if (ReferenceEquals(child, Overlay) || ReferenceEquals(child, Toast))
                continue;
            if (child is VisualElement element)
            {
                element.IsEnabled = enabled;
                AutomationProperties.SetIsInAccessibleTree(element, enabled);
            }
        }
    }
}
