using System;
using System.Linq;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.ItemViews;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes
{
    public partial class ItemsPaneView : IPaneView
    {
        #region Navigation

        private async System.Threading.Tasks.Task ShowCardDetailPage(CreditCard item, bool bEditMode)
        {
            if (m_bLockSelectItem || Host == null)
                return;
            m_bLockSelectItem = true;

            if (Host is IRecordPaneHost recordHost && TryShowInPane(recordHost, item, bEditMode))
            {
                m_bLockSelectItem = false;
                return;
            }

            CreditCard communityPageItem = item.Clone() as CreditCard;
            await Host.Navigation.PushAsync(new CardDetailPage(new CreditCardDetailViewModel(communityPageItem, bEditMode)), false);
        }

        private async System.Threading.Tasks.Task ShowDiscountCardDetailPage(DiscountCard item, bool bEditMode)
        {
            if (m_bLockSelectItem || Host == null)
                return;
            m_bLockSelectItem = true;

            if (IsQuickAccess)
                bEditMode = false;

            if (Host is IRecordPaneHost recordHost && TryShowInPane(recordHost, item, bEditMode))
            {
                m_bLockSelectItem = false;
                return;
            }

            try
            {
                DiscountCard communityPageItem = item.Clone() as DiscountCard;

                if (Host.Navigation?.NavigationStack?.Count > 1 || IsQuickAccess)
                    await Host.Navigation.PushAsync(
                        new DiscountCardDetailPage(new DiscountCardDetailViewModel(communityPageItem, bEditMode, null), IsQuickAccess),
                        false);
                else
                    await Host.Navigation.PushModalAsync(
                        new DiscountCardDetailPage(new DiscountCardDetailViewModel(communityPageItem, bEditMode, null), IsQuickAccess),
                        false);
            }
            catch (System.Exception) { m_bLockSelectItem = false; }
        }

        private async System.Threading.Tasks.Task ShowDocumentDetailPage(DocumentItem item, bool bEditMode)
        {
            if (m_bLockSelectItem || Host == null)
                return;
            m_bLockSelectItem = true;

            if (Host is IRecordPaneHost recordHost && TryShowInPane(recordHost, item, bEditMode))
            {
                m_bLockSelectItem = false;
                return;
            }

            try
            {
                DocumentItem communityPageItem = item.Clone() as DocumentItem;
                await Host.Navigation.PushAsync(new DocumentDetailPage(new DocumentDetailViewModel(communityPageItem, bEditMode)), false);
            }
            catch (System.Exception) { m_bLockSelectItem = false; }
        }

        #endregion

        #region Event Handlers

        private void OnSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            CloseSwipeView();
            (Host as ItemsPage)?.CloseFabMenu();

            SearchBar searchBar = (SearchBar)sender;
            ViewModel.Query = searchBar.Text;
            ViewModel.LoadItemsCommand.Execute(null);
        }

        private void SortDate_Clicked(object sender, EventArgs e)
        {
            SortByDate();
        }

        private void SortName_Clicked(object sender, EventArgs e)
        {
            SortByName();
        }

        private void ViewToggle_Clicked(object sender, EventArgs e)
        {
            ToggleViewType();
        }

        public void SortByDate()
        {
            if (ViewModel.IsCategoryDocuments)
            {
                if (ViewModel.Sort != SortType.DocumentType)
                {
                    ViewModel.Sort = SortType.DocumentType;
                    ViewModel.LoadItemsCommand.Execute(null);
                }
            }
            else if (ViewModel.Sort != SortType.Date)
            {
                ViewModel.Sort = SortType.Date;
                ViewModel.LoadItemsCommand.Execute(null);
            }
        }

        public void SortByName()
        {
            if (ViewModel.Sort != SortType.Name)
            {
                ViewModel.Sort = SortType.Name;
                ViewModel.LoadItemsCommand.Execute(null);
            }
        }

        public void ToggleViewType()
        {
            ViewModel.ToggleDiscountCardViewType();
            (Host as ItemsPage)?.UpdateFabViewToggleIcon();

            if (m_isWideLayout)
                UpdateHeaderViewToggleIcon();

            UpdateActiveCollectionView();
        }

        private void UpdateHeaderViewToggleIcon()
        {
            ViewToggleButton.Text = ViewModel.DiscountCardView switch
            {
                DiscountCardViewType.Sequential => AppResource.BrowserViewTwoColumn,
                DiscountCardViewType.TwoColumn => AppResource.BrowserViewSequential,
                _ => AppResource.BrowserViewToggle
            };
        }

        private void OnSortPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressSortPickerEvent || ItemsSortPicker.SelectedIndex < 0)
                return;

            if (ItemsSortPicker.SelectedIndex == 0)
                SortByName();
            else
                SortByDate();
        }

        private void UpdateSortPickerItems()
        {
            _suppressSortPickerEvent = true;
            try
            {
                string dateLabel = ViewModel.IsCategoryDocuments
                    ? AppResource.ItemsSortByDocumentType
                    : AppResource.ItemsSortByDate;

                ItemsSortPicker.ItemsSource = new[]
                {
                    AppResource.ItemsSortByName,
                    dateLabel
                };

                ItemsSortPicker.SelectedIndex = ViewModel.Sort == SortType.Name ? 0 : 1;
            }
            finally
            {
                _suppressSortPickerEvent = false;
            }
        }

        private void UpdateActiveCollectionView()
        {
            ItemsListView.SelectedItem = null;
            CloseSwipeView();
            UpdateCollectionViewLayout();
        }

        private static double NativeItemSpacing(double gap)
        {
            if (DeviceInfo.Platform != DevicePlatform.WinUI)
                return gap;

            // MAUI WinUI applies 2× ItemsLayout.ItemSpacing to the native Stretch panel;
            // halve layout gaps to match iOS/Android visual spacing.
            return gap / 2;
        }

        private void SetItemsLayout(IItemsLayout layout)
        {
            ItemsListView.ItemsLayout = layout;
            RecreateNativeItemsList();
        }

        private void RecreateNativeItemsList()
        {
            if (ItemsListView.Handler == null ||
                ItemsListView.Parent is not Layout parent)
            {
                return;
            }

            int index = parent.Children.IndexOf(ItemsListView);
            if (index < 0)
                return;

            parent.Children.RemoveAt(index);
            ItemsListView.Handler?.DisconnectHandler();
            parent.Children.Insert(index, ItemsListView);
        }

        private void ConfigureNativeItemsList()
        {
#if WINDOWS
            if (ItemsListView.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ListViewBase list)
                return;

            list.ItemContainerTransitions = null;
#endif
        }

        private void UpdateCollectionViewLayout()
        {
            ApplyCollectionViewLayout();

            ReapplyRecordDetail();
        }

        private void ApplyCollectionViewLayout()
        {
            if (Resources["ItemTemplateSelector"] is ItemDataTemplateSelector itemSelector)
                itemSelector.DiscountCardViewType = ViewModel.DiscountCardView;

            if (!ViewModel.IsCategoryDiscountCards)
            {
                RestoreDefaultItemTemplate();

                if (ViewModel.IsCategoryDocuments)
                {
                    ItemsListView.SelectionMode = SelectionMode.None;

                    // Edge-to-edge on wide screens; 12 px padding on narrow screens.
                    ItemsListView.Margin = m_isWideLayout
                        ? new Thickness(0)
                        : new Thickness(12, 4, 12, 12);

                    ItemsListView.IsVisible = true;

                    RecalculateDocumentTileGrid();
                }
                else
                {
                    ItemsListView.SelectionMode = SelectionMode.Single;

                    double linearItemSpacing = m_isWideLayout ? NativeItemSpacing(4) : 0;
                    if (ItemsListView.ItemsLayout is not LinearItemsLayout linear ||
                        linear.ItemSpacing != linearItemSpacing)
                    {
                        SetItemsLayout(new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                        {
                            ItemSpacing = linearItemSpacing
                        });
                    }

                    ItemsListView.Margin = new Thickness(0);

                    ItemsListView.IsVisible = true;
                    _lastAppliedItemColumns = null;
                }

                return;
            }

            switch (ViewModel.DiscountCardView)
            {
                case DiscountCardViewType.Sequential:
                    if (ItemsListView.ItemsLayout is not LinearItemsLayout seqLayout ||
                        seqLayout.ItemSpacing != 0)
                    {
                        SetItemsLayout(new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                        {
                            ItemSpacing = 0
                        });
                    }

                    ItemsListView.Margin = new Thickness(0);

                    if (!IsQuickAccess)
                        ItemsListView.IsVisible = true;

                    string seqTemplateKey = IsQuickAccess
                        ? "DiscountCardTemplateSequentialReadOnly"
                        : "DiscountCardTemplateSequential";

                    ItemsListView.ItemTemplate = WithDetailTemplate(Resources[seqTemplateKey] as DataTemplate);
                    ItemsListView.SelectionMode = SelectionMode.Single;
                    _lastAppliedItemColumns = null;
                    break;

                case DiscountCardViewType.TwoColumn:
                    if (m_isWideLayout)
                    {
                        ItemsListView.ItemTemplate = Resources["DiscountCardTileTemplate"] as DataTemplate;
                        ItemsListView.SelectionMode = SelectionMode.None;
                        ItemsListView.Margin = new Thickness(0);

                        if (!IsQuickAccess)
                            ItemsListView.IsVisible = true;

                        if (ItemsListView.ItemsLayout is not GridItemsLayout)
                        {
                            SetItemsLayout(new GridItemsLayout(2, ItemsLayoutOrientation.Vertical)
                            {
                                HorizontalItemSpacing = 12,
                                VerticalItemSpacing = 12
                            });
                        }

                        RecalculateDiscountCardTileGrid();
                    }
                    else
                    {
                        int twoColSpan = 2;

                        if (ItemsListView.ItemsLayout is GridItemsLayout twoColLayout)
                        {
                            twoColLayout.Span = twoColSpan;
                            twoColLayout.HorizontalItemSpacing = 0;
                            twoColLayout.VerticalItemSpacing = 0;
                        }
                        else
                        {
                            SetItemsLayout(new GridItemsLayout(twoColSpan, ItemsLayoutOrientation.Vertical)
                            {
                                HorizontalItemSpacing = 0,
                                VerticalItemSpacing = 0
                            });
                        }

                        ItemsListView.Margin = new Thickness(0);

                        if (!IsQuickAccess)
                            ItemsListView.IsVisible = true;

                        string twoColTemplateKey = IsQuickAccess
                            ? "DiscountCardTemplateTwoColumnReadOnly"
                            : "DiscountCardTemplateTwoColumn";

                        ItemsListView.ItemTemplate = WithDetailTemplate(Resources[twoColTemplateKey] as DataTemplate);
                        ItemsListView.SelectionMode = SelectionMode.Single;
                        _lastAppliedItemColumns = null;
                    }

                    break;
            }
        }

        /// <summary>Re-apply grid span, spacing and tile size for the document tile grid.</summary>
        private void RecalculateDocumentTileGrid()
        {
            double viewWidth = ItemsListView.Width;
            DocumentTileGridMetrics metrics = DocumentTileDecision.ResolveGrid(viewWidth, !m_isWideLayout);

            DocumentTileMetricsHolder.Instance.SetSize(metrics.TileWidth, metrics.TileHeight);

            double spacing = NativeItemSpacing(metrics.Gap);

            if (ItemsListView.ItemsLayout is GridItemsLayout gridLayout &&
                gridLayout.HorizontalItemSpacing == spacing &&
                gridLayout.VerticalItemSpacing == spacing)
            {
                if (gridLayout.Span != metrics.Span)
                    gridLayout.Span = metrics.Span;
            }
            else
            {
                SetItemsLayout(new GridItemsLayout(metrics.Span, ItemsLayoutOrientation.Vertical)
                {
                    HorizontalItemSpacing = spacing,
                    VerticalItemSpacing = spacing
                });
            }

            _lastAppliedItemColumns = metrics.Span;
        }

        /// <summary>
        /// Re-apply grid span, spacing and tile height for the two-column discount card grid.
        /// </summary>
        private void RecalculateDiscountCardTileGrid()
        {
            double viewWidth = ItemsListView.Width;
            if (viewWidth <= 0)
                return;

            bool detailPaneOpen = RecordSidePanel.IsVisible &&
                CurrentSidePanelMode == SidePanelMode.Docked;

            CardTileGridMetrics metrics = CardTileGridDecision.Resolve(viewWidth, m_currentPanes, detailPaneOpen);

            if (ItemsListView.ItemsLayout is GridItemsLayout gridLayout)
            {
                gridLayout.Span = metrics.Span;
                gridLayout.HorizontalItemSpacing = NativeItemSpacing(metrics.Gap);
                gridLayout.VerticalItemSpacing = NativeItemSpacing(metrics.Gap);
            }
            else
            {
                SetItemsLayout(new GridItemsLayout(metrics.Span, ItemsLayoutOrientation.Vertical)
                {
                    HorizontalItemSpacing = NativeItemSpacing(metrics.Gap),
                    VerticalItemSpacing = NativeItemSpacing(metrics.Gap)
                });
            }

            _lastAppliedItemColumns = metrics.Span;

            ItemViews.DiscountCardTileView.SetSharedTileHeight(metrics.TileHeight);
        }

        private void RestoreDefaultItemTemplate()
        {
            if (Resources["ItemTemplateSelector"] is DataTemplate template)
            {
                DataTemplate resolved = WithDetailTemplate(template);
                if (resolved != null && !ReferenceEquals(ItemsListView.ItemTemplate, resolved))
                    ItemsListView.ItemTemplate = resolved;
            }
        }

        private void OnItemsListViewSizeChanged(object sender, EventArgs e)
        {
            if (BindingContext is not ItemsViewModel vm)
                return;

            if (ItemsListView.ItemsLayout is not GridItemsLayout gridLayout)
                return;

            if (vm.IsCategoryDocuments)
            {
                RecalculateDocumentTileGrid();
                return;
            }

            if (!m_isWideLayout)
                return;

            if (vm.IsCategoryDiscountCards && vm.DiscountCardView == DiscountCardViewType.TwoColumn)
            {
                // Single re-apply path for the two-column discount card grid.
                RecalculateDiscountCardTileGrid();
                return;
            }

            ItemListKind? listKind = vm.IsCategoryDiscountCards && vm.DiscountCardView == DiscountCardViewType.TwoColumn
                ? ItemListKind.DiscountCards
                : null;

            if (listKind == null)
                return;

            double viewWidth = ItemsListView.Width;
            if (viewWidth <= 0)
                return;

            int columns = PaneColumnsDecision.ResolveItemColumns(listKind.Value, viewWidth);

            if (listKind == ItemListKind.DiscountCards)
                columns = Math.Max(2, columns);

            if (_lastAppliedItemColumns == columns)
                return;

            gridLayout.Span = columns;
            _lastAppliedItemColumns = columns;
        }

        private void OnCarouselCurrentItemChanged(object sender, CurrentItemChangedEventArgs e)
        {
        }

        #endregion

        #region Swipe

        private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            CloseSwipeView();
            (Host as ItemsPage)?.CloseFabMenu();
            m_bSwipeSelectItem = true;
            m_fSwipeOffset = 0;
        }

        private async void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs swipeEvent)
        {
            if (Host == null)
                return;

            if (swipeEvent.IsOpen)
            {
                ItemsListView.SelectedItem = null;
                m_bSwipeSelectItem = false;

                m_swipeView = sender as SwipeView;
                if (m_swipeView == null)
                    return;

                if (IsQuickAccess)
                {
                    m_swipeView?.Close();
                    m_swipeView = null;

                    ConfirmationPopup confirmPopup = new ConfirmationPopup(
                        AppResource.SettingsShotcutDiscountLable,
                        string.Format(AppResource.DiscountQuickAccessReadOnlyAction, ViewModel.AppName),
                        ConfirmationPopup.ConfirmationType.Warning,
                        ViewModel.OpenAppButtonText,
                        AppResource.Cancel,
                        false);

                    await Host.ShowPopupAsync(confirmPopup);

                    if (confirmPopup.ConfirmResult)
                        await ((App)Application.Current).OpenFullAppFromQuickAccessAsync();
                }
                else
                {
                    SetSwipeItemViewColor(m_swipeView, swipeEvent.SwipeDirection);
                    BaseViewModel.SafeVibrate();

                    if (swipeEvent.SwipeDirection == SwipeDirection.Left)
                    {
                        m_swipeView = null;
                        await SwipeItemDelete_Invoked(sender, EventArgs.Empty);
                    }
                }
            }
            else
            {
                var dips = DeviceDisplay.MainDisplayInfo.Density;
                if (Math.Abs(m_fSwipeOffset * dips) < m_fSwipeMIN)
                {
                    if (sender is SwipeView view &&
                        view.BindingContext is BaseItem selectedItem)
                    {
                        await ActivateRowAsync(selectedItem);
                    }
                }

                m_bSwipeSelectItem = false;
                m_swipeView = null;
                ItemsListView.SelectedItem = null;
            }
        }

        private void SwipeView_SwipeChanging(object sender, SwipeChangingEventArgs swipeEvent)
        {
            if (sender is not SwipeView swipeView)
                return;

            m_fSwipeOffset = swipeEvent.Offset;
            int currentSwipeOffsetMax =
                swipeEvent.SwipeDirection == SwipeDirection.Left
                    ? 100
                    : 200;

            SetSwipeItemViewColor(
                swipeView,
                (float)Math.Abs(swipeEvent.Offset / currentSwipeOffsetMax),
                swipeEvent.SwipeDirection);
        }

        #endregion

        #region Item Request Handlers

        /// <summary>Context menu → edit form.</summary>
        private void OnEditItemRequested(object sender, BaseItem item)
        {
            ItemsListView.SelectedItem = null;
            OnEditTapped(item);
        }

        /// <summary>Context menu → move dialog.</summary>
        private void OnMoveItemRequested(object sender, BaseItem item)
        {
            ItemsListView.SelectedItem = null;
            OnMoveTapped(item);
        }

        /// <summary>Right-click "Open" on Windows.</summary>
        private void OnOpenItemRequested(object sender, BaseItem item)
        {
            _ = OpenItemAsync(item);
        }

        /// <summary>Right-click "Delete" on Windows — same flow as the swipe Delete.</summary>
        private void OnWindowsDeleteRequested(object sender, BaseItem item)
        {
            _ = DeleteItemAsync(item);
        }

        /// <summary>
        /// Right-click "Show barcode" → push fullscreen barcode page.
        /// </summary>
        private async void OnShowBarcodeRequested(object sender, BaseItem item)
        {
            if (item is not DiscountCard card || Host == null)
                return;

            var vm = new DiscountCardDetailViewModel(card, false, null);
            if (!vm.HasBarcodeImage)
                return;

            try
            {
                var page = new BarcodeFullscreenPage(card, vm);
                await Host.Navigation.PushModalAsync(page, false);
                AnalyticsService.TrackBarcodeDisplayed();
            }
            catch (Exception) { }
        }

        private async System.Threading.Tasks.Task SwipeItemDelete_Invoked(object sender, EventArgs e)
        {
            if (m_bLockSelectItem)
                return;

            if (sender is SwipeView view &&
                view.BindingContext is BaseItem selectedItem)
            {
                await DeleteItemAsync(selectedItem);
            }
        }

        #endregion

        private async System.Threading.Tasks.Task DeleteItemAsync(BaseItem selectedItem)
        {
            if (m_bLockSelectItem || Host == null)
                return;

            if (IsQuickAccess)
            {
                ConfirmationPopup quickAccessPopup = new ConfirmationPopup(
                    AppResource.SettingsShotcutDiscountLable,
                    string.Format(AppResource.DiscountQuickAccessReadOnlyAction, ViewModel.AppName),
                    ConfirmationPopup.ConfirmationType.Warning,
                    ViewModel.OpenAppButtonText,
                    AppResource.Cancel,
                    false);

                await Host.ShowPopupAsync(quickAccessPopup);

                if (quickAccessPopup.ConfirmResult)
                    await ((App)Application.Current).OpenFullAppFromQuickAccessAsync();

                return;
            }

            if (selectedItem.IsLocked)
            {
                await SubscriptionView.ShowSubscriptionOfferAsync(Host);
                return;
            }

            bool isConfirmed = await FormDialogService.ConfirmAsync(
                Host,
                AppResource.ItemDeleteTitle,
                AppResource.ItemDeleteQ,
                AppResource.ItemDeleteOK,
                AppResource.ItemDeleteCancel);

            if (isConfirmed)
            {
                if (selectedItem is Item item)
                {
                    ItemDetailViewModel itemDetailVM = new ItemDetailViewModel(item, false);
                    await itemDetailVM.RemoveItem();
                }
                else if (selectedItem is CreditCard creditCard)
                {
                    CreditCardDetailViewModel creditCardDetailVM = new CreditCardDetailViewModel(creditCard, false);
                    await creditCardDetailVM.RemoveItem();
                }
                else if (selectedItem is DiscountCard discountCard)
                {
                    DiscountCardDetailViewModel discountCardDetailVM = new DiscountCardDetailViewModel(discountCard, false, null);
                    await discountCardDetailVM.RemoveItem();
                }
                else if (selectedItem is DocumentItem documentItem)
                {
                    DocumentDetailViewModel documentDetailVM = new DocumentDetailViewModel(documentItem, false);
                    await documentDetailVM.RemoveItem();
                }
            }
        }
    }
}
