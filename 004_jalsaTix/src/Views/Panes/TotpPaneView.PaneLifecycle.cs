/*
 * Adapts the TOTP pane to wide layouts and drives what it shows as it appears and disappears.
 * ApplyWideLayoutGeometry restyles the search bar and list for wide screens. ApplyPaneMode and
 * OnBindingContextChanged both resolve the view model's row presentation from the stored pane
 * count, so the result is the same whichever arrives first. OnPaneAppearing shows either a
 * subscription prompt or the code list, loads or re-hides codes, and starts updates, which
 * OnPaneDisappearing stops.
 */
#nullable enable
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using Microsoft.Maui.Controls;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.ItemDataLib.Security;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Views.Panes;

public partial class TotpPaneView : ContentView, IPaneView
{
    internal void ScrollToRow(TotpRowViewModel row)
        => TotpCollectionView.ScrollTo(row, animate: false);

    private void ApplyWideLayoutGeometry()
    {
        ContentGrid.Padding = new Thickness(28, 20, 28, 0);
        SearchBarTotp.HorizontalOptions = LayoutOptions.Start;
        SearchBarTotp.MaximumWidthRequest = WideContentMaxWidth;
        SearchBarTotp.WidthRequest = WideContentMaxWidth;
        SearchBarTotp.Margin = new Thickness(0, 0, 0, 16);
        SearchBarTotp.HeightRequest = 40;

        Microsoft.Maui.Controls.ResourceDictionary? resources = Microsoft.Maui.Controls.Application.Current?.Resources;
        // The style is applied only when the application resource exists and really is a Style;
        // otherwise the locally set geometry above stands alone.
        if (resources != null && resources.TryGetValue("PaneSearchBarStyle", out object? searchObj)
            && searchObj is Microsoft.Maui.Controls.Style searchStyle)
        {
            SearchBarTotp.Style = searchStyle;
            SearchBarTotp.HeightRequest = 40;
        }

        if (TotpCollectionView.ItemsLayout is GridItemsLayout wideGrid)
        {
            wideGrid.VerticalItemSpacing = 8;
        }
        TotpCollectionView.MaximumWidthRequest = WideContentMaxWidth;
        TotpCollectionView.HorizontalOptions = LayoutOptions.Start;
        TotpCollectionView.Footer = null;

        // The resource indexer throws if the template key is missing from this view's resources,
        // so the key must stay defined alongside the view.
        TotpCollectionView.ItemTemplate = (DataTemplate)Resources["TotpWideItemTemplate"];
        AutomationNameHelper.SetName(AddButton, AppResource.TotpAddAccountName);
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Presentation is only touched in wide mode and is always resolved as non-compact, using
        // the last pane count that ApplyPaneMode stored.
        if (BindingContext is TOTPPageViewModel vm && m_isWideLayout)
        {
            vm.RowPresentation = TotpRowPresentationDecision.Resolve(isCompact: false, m_currentPanes);
        }
    }

    internal void ApplyPaneMode(ContentPaneCount panes)
    {
        // In compact mode the pane count is ignored and not stored, so m_currentPanes keeps its
        // earlier value for later binding-context changes.
        if (!m_isWideLayout)
        {
            return;
        }

        m_currentPanes = panes;

        if (BindingContext is TOTPPageViewModel vm)
        {
            vm.RowPresentation = TotpRowPresentationDecision.Resolve(isCompact: false, panes);
        }

        // Single pane gives an icon-only button (empty text, add.png); otherwise the label is
        // shown with the plus glyph. The accessible name is set in both cases, so the icon-only
        // form still has a name.
        bool collapseAddToPlus = panes == ContentPaneCount.Single;
        AddButton.Text = collapseAddToPlus ? string.Empty : AppResource.TOTPPageAdd;
        AddButton.ImageSource = collapseAddToPlus
            ? ImageSource.FromFile("add.png")
            : AddPlusGlyph;
        AutomationNameHelper.SetName(AddButton, AppResource.TotpAddAccountName);
        // Runs after the button update, the same recalculation that size changes trigger.
        RecalculateSidePanelMode();
    }

    private void OnTotpPaneSizeChanged(object? sender, EventArgs e)
        => RecalculateSidePanelMode();

    private void OnAddButtonClicked(object? sender, EventArgs e)
        => AddTotpRequested?.Invoke(this, EventArgs.Empty);

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
        => ViewModel.Query = e.NewTextValue ?? string.Empty;

    public void OnPaneAppearing()
    {
        TOTPPage? page = Host as TOTPPage;
        // When TOTP is unavailable, the list and search bar are hidden, the subscription info and
        // no FAB are shown, and updates are never started.
        if (!Features.IsAvailableTOTP())
        {
            page?.UpdateAuthButtonState();
            TotpCollectionView.IsVisible = false;
            SearchBarTotp.IsVisible = false;
            SubscriptionInfoLayout.IsVisible = true;
            page?.SetFabButtonVisible(false);
            return;
        }

        TotpCollectionView.IsVisible = true;
        // The search bar stays hidden on Android even when TOTP is available.
        SearchBarTotp.IsVisible = DeviceInfo.Platform != DevicePlatform.Android;
        SubscriptionInfoLayout.IsVisible = false;
        page?.SetFabButtonVisible(true);

        // An empty list triggers a load; a list that is already filled instead has its codes
        // hidden again on return.
        if (ViewModel.TotpItems.Count == 0)
        {
            ViewModel.LoadItemsCommand.Execute(null);
        }
        else
        {
            ViewModel.HideAllCodes();
        }

        ViewModel.StartUpdates();
        Services.CardsTotp.TotpClock.Current.RaiseNow();
        page?.CloseFabMenu();
        page?.UpdateAuthButtonState();
    }

    public void OnPaneDisappearing()
    {
        // Codes stop refreshing while the pane is hidden. A pending clipboard clear still runs.
        ViewModel.StopUpdates();
    }

    private async void OnSubscriptionButtonClicked(object? sender, EventArgs e)
    {
        // Without a host there is nothing to show the offer against, so the click does nothing.
        if (Host == null)
            return;

        await SubscriptionView.ShowSubscriptionOfferAsync(Host);
    }

}
