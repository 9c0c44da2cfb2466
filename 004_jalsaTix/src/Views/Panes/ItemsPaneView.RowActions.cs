/*
 * Handles row-level interactions in the items pane: taps on discount card tiles, tile action
 * requests, edit and move requests, and swipe item styling. Each card tap is compared with the
 * previous one, kept in _lastCardTap, to choose between opening the card and opening it and then
 * showing it to the cashier. Edit and move gate requests in the same order. In quick-access mode a
 * read-only warning offers to open the full app, a locked item gets the subscription offer, and
 * only after those checks does a form, detail page or category popup open. The swipe helpers reset
 * swipe state and tint swipe item backgrounds with colours from application resources.
 */
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using jalsaTix.ItemDataLib.Cards;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Layout;
using jalsaTix.Services.Forms;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Views.ItemViews;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Panes
{
    public partial class ItemsPaneView : ContentView, IPaneView
    {
        /// <summary>
        /// Builds a sample from the card GUID, timestamp and position, then lets
        /// DoubleTapDecision.Resolve judge it against the previous sample within the platform
        /// interval. The resulting task is discarded, so the handler returns at once.
        /// </summary>
        private void OnCardTileTapped(object sender, CardTileTapEventArgs e)
        {
            TapSample sample = new(e.Card.GUID, e.TimestampMs, e.X, e.Y);
            int intervalMs = DoubleTapIntervalProvider.GetIntervalMs();

            TapOutcome outcome = DoubleTapDecision.Resolve(_lastCardTap, sample, intervalMs);
            // The card is looked up by the outcome's target GUID among the view model's items;
            // when that fails, the tapped card is used.
            DiscountCard card = FindDiscountCard(outcome.TargetGuid) ?? e.Card;

            if (outcome.Action == TapActionKind.ShowToCashier)
            {
                // Clearing the stored tap keeps the tap that completed the pair from pairing again
                // with the next tap.
                _lastCardTap = null;
                _ = OpenCardThenShowCashierAsync(card);
            }
            else
            {
                // The sample is stored as the possible first half of a double tap.
                _lastCardTap = sample;
                _ = OpenItemAsync(card);
            }
        }

        /// <summary>
        /// The cashier request is made only after the open has completed. A locked card is opened
        /// but never handed to the cashier host.
        /// </summary>
        private async Task OpenCardThenShowCashierAsync(DiscountCard card)
        {
            if (card.IsLocked)
            {
                await OpenItemAsync(card);
                return;
            }

            await OpenItemAsync(card);
            RequestShowCashier(card);
        }

        private void OnCardTileActionRequested(object sender, ItemAction action)
        {
            // Requests from anything other than a DiscountCardTileView bound to a DiscountCard are
            // ignored. Unlisted actions fall through to the empty default.
            if (sender is not DiscountCardTileView tileView || tileView.BindingContext is not DiscountCard card)
                return;

            switch (action)
            {
                case ItemAction.Open:
                    _ = OpenItemAsync(card);
                    break;
                case ItemAction.ShowBarcode:
                    RequestShowCashier(card);
                    break;
                case ItemAction.Edit:
                    OnEditTapped(card);
                    break;
                case ItemAction.Delete:
                    _ = DeleteItemAsync(card);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Linear scan that returns the first DiscountCard whose GUID matches. It returns null when
        /// there is no view model, no item list or no match.
        /// </summary>
        private DiscountCard FindDiscountCard(string guid)
        {
            if (ViewModel?.Items == null)
                return null;

            foreach (var item in ViewModel.Items)
                if (item is DiscountCard c && c.GUID == guid)
                    return c;

            return null;
        }

        private void RequestShowCashier(DiscountCard card)
        {
            // Only a host implementing ICardCashierHost can show the card. With any other host
            // nothing happens, and the returned task is discarded.
            if (Host is ICardCashierHost host)
                _ = host.ShowCardCashierAsync(card);
        }

        #region Events handlers

        /// <summary>
        /// An async void handler, so exceptions are not observed by a caller. The swipe view and
        /// the floating menu are closed before any gating, so they close even when the edit is
        /// refused.
        /// </summary>
        private async void OnEditTapped(BaseItem baseitem)
        {
            if (Host == null)
                return;

            CloseSwipeView();
            (Host as ItemsPage)?.CloseFabMenu();

            if (IsQuickAccess)
            {
                ConfirmationPopup confirmPopup = new ConfirmationPopup(
                    AppResource.SettingsShotcutDiscountLable,
                    string.Format(AppResource.DiscountQuickAccessReadOnlyAction, ViewModel.AppName),
                    ConfirmationPopup.ConfirmationType.Warning,
                    ViewModel.OpenAppButtonText,
                    AppResource.Cancel);

                await Host.ShowPopupAsync(confirmPopup);

                if (confirmPopup.ConfirmResult)
                    await ((App)Application.Current).OpenFullAppFromQuickAccessAsync();

                return;
            }

            if (baseitem != null)
            {
                if (baseitem.IsLocked)
                {
                    await SubscriptionView.ShowSubscriptionOfferAsync(Host);
                    return;
                }

                // The inline form path needs a host that is both a record pane host and a form
                // presenter, and a record type that the mapping can resolve. If any of these is
                // missing, the code falls back to the type-specific detail pages below.
                if (Host is IRecordPaneHost recordHost &&
                    Host is IFormPresenter presenter &&
                    RecordTypeMapping.Resolve(baseitem) is RecordType recordType)
                {
                    await InlineFormCoordinator.Current.RequestOpenAsync(
                        new FormOpenRequest(
                            FormKind.EditRecord,
                            recordType,
                            Section: null,
                            Record: baseitem,
                            Origin: FormOrigin.RecordRowEdit,
                            Presenter: presenter,
                            Host: Host));
                    return;
                }

                // Non-Item records open their own detail page in edit mode. Any other type does
                // nothing.
                if (baseitem is not Item item)
                {
                    if (baseitem is CreditCard card)
                        await ShowCardDetailPage(card, true);
                    else if (baseitem is DiscountCard discountCard)
                        await ShowDiscountCardDetailPage(discountCard, true);
                    else if (baseitem is DocumentItem documentItem)
                        await ShowDocumentDetailPage(documentItem, true);
                    return;
                }

                await ShowItemDetailPage(item, true);
            }
        }

        /// <summary>
        /// m_bLockSelectItem blocks item selection while a move is in progress. Each early return
        /// clears it, and on the popup path CloseCategoryPopup clears it when the popup closes.
        /// </summary>
        private async void OnMoveTapped(BaseItem item)
        {
            if (Host == null)
                return;

            m_bLockSelectItem = true;

            if (IsQuickAccess)
            {
                m_bLockSelectItem = false;

                ConfirmationPopup confirmPopup = new ConfirmationPopup(
                    AppResource.SettingsShotcutDiscountLable,
                    string.Format(AppResource.DiscountQuickAccessReadOnlyAction, ViewModel.AppName),
                    ConfirmationPopup.ConfirmationType.Warning,
                    ViewModel.OpenAppButtonText,
                    AppResource.Cancel);

                await Host.ShowPopupAsync(confirmPopup);

                if (confirmPopup.ConfirmResult)
                    await ((App)Application.Current).OpenFullAppFromQuickAccessAsync();

                return;
            }

            if (item?.IsLocked == true)
            {
                m_bLockSelectItem = false;
                await SubscriptionView.ShowSubscriptionOfferAsync(Host);
                return;
            }

            PopupCategories popup = new PopupCategories(item);
            popup.Closed += CloseCategoryPopup;
            Host.ShowPopup(popup);
        }

        /// <summary>
        /// Subscribed to the category popup's Closed event. It clears the swipe state and the list
        /// selection, then re-enables selection.
        /// </summary>
        void CloseCategoryPopup(object sender, EventArgs e)
        {
            CloseSwipeView();
            ItemsListView.SelectedItem = null;
            m_bLockSelectItem = false;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Resets the swipe flag and offset, then closes the tracked swipe view and drops the
        /// reference so it is not closed twice.
        /// </summary>
        private void CloseSwipeView()
        {
            m_bSwipeSelectItem = false;
            m_fSwipeOffset = 0;
            if (m_swipeView != null)
            {
                m_swipeView.Close();
                m_swipeView = null;
            }
        }

        /// <summary>
        /// Scales all four channels, alpha included, by the factor clamped to 0..1. For example, a
        /// factor of 0.5 applied to (1, 0, 0, 1) gives (0.5, 0, 0, 0.5), and a factor of 0 gives
        /// fully transparent black.
        /// </summary>
        private Color InterpolateColor(Color color, float factor)
        {
            factor = Math.Clamp(factor, 0f, 1f);
            return new Color(
                color.Red * factor,
                color.Green * factor,
                color.Blue * factor,
                color.Alpha * factor);
        }

        private void SetSwipeItemViewColor(SwipeView swipeView, float factor, SwipeDirection direction)
        {
            // A right swipe reveals LeftItems, which are paired with the "SwipeDelete" resource. A
            // left swipe reveals RightItems, which use "SwipeMove".
            SwipeItems items = direction == SwipeDirection.Right ? swipeView.LeftItems : swipeView.RightItems;
            if (items == null)
                return;

            // Black remains the value when there is no current application, because the lookup is
            // then skipped.
            object value = Colors.Black;
            Application.Current?.Resources.TryGetValue(direction == SwipeDirection.Right ? "SwipeDelete" : "SwipeMove", out value);

            var colorDeleteOrMove = (Color)value;

            foreach (Microsoft.Maui.Controls.ISwipeItem item in items)
            {
                if (item is SwipeItemView itemView && itemView.Content is Grid grid)
                {
                    // Only the first Border among the Grid's children is tinted.
                    var border = grid.Children.OfType<Border>().FirstOrDefault();

                    if (border != null)
                    {
                        border.BackgroundColor = InterpolateColor(colorDeleteOrMove, factor);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the overload above, this applies the full colour with no fading. It expects each
        /// item's content to be a Border directly rather than a Grid that holds one.
        /// </summary>
        private void SetSwipeItemViewColor(SwipeView swipeView, SwipeDirection direction)
        {
            SwipeItems items = direction == SwipeDirection.Right ? swipeView.LeftItems : swipeView.RightItems;
            if (items == null)
                return;

            object value = Colors.Black;
            Application.Current?.Resources.TryGetValue(direction == SwipeDirection.Right ? "SwipeDelete" : "SwipeMove", out value);

            var colorDeleteOrMove = (Color)value;

            foreach (Microsoft.Maui.Controls.ISwipeItem item in items)
            {
                if (item is SwipeItemView itemView && itemView.Content is Border border)
                {
                    border.BackgroundColor = colorDeleteOrMove;
                }
            }
        }

        /// <summary>
        /// Opens the full app straight away, with no confirmation popup.
        /// </summary>
        private async void OnQuickAccessOpenAppClicked(object sender, EventArgs e)
        {
            await ((App)Application.Current).OpenFullAppFromQuickAccessAsync();
        }

        #endregion
    }
}
