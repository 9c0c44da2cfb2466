/*
 * Connects the card rows of an items pane to navigation, deletion and a barcode overlay. The
 * constructor keeps a static weak reference to the newest pane and subscribes once to a static map
 * event, so every MasterCard detail request goes to that pane. Card templates made by
 * DiscountCardTwoColumnTemplate raise row events, which the handlers below turn into page pushes,
 * a view-model delete, or an overlay placed by walking the nested collection views to the row's
 * layout grid. All row handlers swallow exceptions.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.Maui.SafeSwipeView;
using jalsaTix.Views.Gestures;
using jalsaTix.Views.ItemViews;
using jalsaTix.Services.Fingerprint;
using Microsoft.Maui.ApplicationModel;
using jalsaTix.Services.QRcode;
using System.Collections.Concurrent;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView, jalsaTix.Services.Layout.IPaneView
{
    private readonly IFingerprintAuthService? _fp;

    /// <summary>
    /// Points at the most recently constructed or loaded pane. It is weak so the static field does
    /// not keep a discarded pane alive.
    /// </summary>
    private static WeakReference<ItemsPaneView>? _navigateTarget;
    /// <summary>
    /// Shared by all instances so the static event gets only one handler, however many panes are
    /// built.
    /// </summary>
    private static bool _navigateSubscribed;

    public ItemsPaneView()
    {
        InitializeComponent();

        _navigateTarget = new WeakReference<ItemsPaneView>(this);
        // Re-targeting on Loaded lets a pane that is shown again take navigation back from a newer
        // instance.
        Loaded += (_, _) => _navigateTarget = new WeakReference<ItemsPaneView>(this);

        if (!_navigateSubscribed)
        {
            _navigateSubscribed = true;
            // The lambda reads the weak reference when the event fires instead of capturing this,
            // so it follows whichever pane is current. If that pane has been collected, the
            // request is dropped.
            DataTemplateComponents.ItemTypes.DataTemplates.ViewDataTemplateMap.NavigateToMastercardDetailRequested += (s, token) =>
            {
                if (_navigateTarget is null || !_navigateTarget.TryGetTarget(out var pane)) return;
                void Navigate(MasterCardItem item)
                {
                    // The title falls back to "MasterCard" when the token or its CategoryTitle is
                    // null.
                    var page = new Page1.MasterCardDetailPage(item, token?.CategoryTitle ?? "MasterCard");
                    _ = pane.Navigation.PushAsync(page);
                }
                // The push is marshalled to the main thread and its task is discarded.
                _ = MainThread.InvokeOnMainThreadAsync(() => Navigate(token!.CardItem));
            };
        }

        // Each constructor call starts a template-map reload without awaiting it.
        _ = DataTemplateComponents.ItemTypes.DataTemplates.ViewDataTemplateMap.ReloadTemplateMapAsync();
    }

    /// <summary>
    /// Every read builds a new DataTemplate, and each card it creates is wired to this pane's
    /// handlers.
    /// </summary>
    public DataTemplate DiscountCardTwoColumnTemplate => new DataTemplate(() =>
    {
        var card = new DiscountCardTemplateTwoColumn();
        card.SwipeStarted += SwipeView_SwipeStarted;
        card.SwipeEnded += SwipeView_SwipeEnded;
        card.SwipeChanging += SwipeView_SwipeChanging;
        card.OpenItemRequested += OnOpenItemRequested;
        card.EditItemRequested += OnEditItemRequested;
        card.WindowsDeleteRequested += OnWindowsDeleteRequested;
        card.ShowBarcodeRequested += OnShowBarcodeRequested;
        return card;
    });

    /// <summary>
    /// Because this is async void, the empty catch keeps a failed push from escaping to the caller.
    /// Item types other than MasterCard and address do nothing.
    /// </summary>
    private async void OnOpenItemRequested(object? sender, jalsaTix.ItemDataLib.Models.BaseItem item)
    {
        try
        {
            var vm = BindingContext as ViewModels.DynamicItemsPanelViewModel;
            if (item is BaseItem it && it is MasterCardItem mc)
            {
                // The title is taken from the first group in the view model that contains the
                // item. The default is used when there is no view model or no matching group.
                var page = new Page1.MasterCardDetailPage(mc, vm?.Items.FirstOrDefault(g => g.Items.Contains(item))?.Title ?? "MasterCard");
                await Navigation.PushAsync(page);
            }
            else if (item is AddressItem addr)
            {
                var page = new Page1.AddressDetailPage(addr, vm?.Items.FirstOrDefault(g => g.Items.Contains(item))?.Title ?? "Adresa");
                await Navigation.PushAsync(page);
            }
        }
        catch { }
    }

    /// <summary>
    /// Edit pages open modally, unlike the detail pages. The address edit page gets no title.
    /// </summary>
    private async void OnEditItemRequested(object? sender, jalsaTix.ItemDataLib.Models.BaseItem item)
    {
        try
        {
            var vm = BindingContext as ViewModels.DynamicItemsPanelViewModel;
            if (item is BaseItem it && it is MasterCardItem mc)
            {
                var page = new jalsaTix.Page1.MasterCardEditPage(mc, vm?.Items.FirstOrDefault(g => g.Items.Contains(item))?.Title ?? "MasterCard");
                await Navigation.PushModalAsync(page);
            }
            else if (item is AddressItem addr)
            {
                var page = new jalsaTix.Page1.AddressEditPage(addr);
                await Navigation.PushModalAsync(page);
            }
        }
        catch { }
    }

    private async void OnWindowsDeleteRequested(object? sender, jalsaTix.ItemDataLib.Models.BaseItem item)
    {
        try
        {
            if (BindingContext is ViewModels.DynamicItemsPanelViewModel vm)
            {
                var cat = vm.Items.FirstOrDefault(a => a.Items.Contains(item));
                // The view model receives the group that contains the item, not the item itself.
                // This is null when no group contains it.
                vm.WindowsDeleteItem(cat);
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks the visual tree twice, first for the row's button-strip index and then for on-screen
    /// bounds. Either lookup can fail and still leave the overlay shown with defaults.
    /// </summary>
    private void OnShowBarcodeRequested(object? sender, jalsaTix.ItemDataLib.Models.BaseItem item)
    {
        try
        {
            // Stays -1 when the group, inner view or layout is not found.
            int btnIndex = -1;
            if (RootCollectionView is not null && item is not null)
            {
                foreach (var spView in RootCollectionView.LogicalChildren.OfType<VisualElement>())
                {
                    var assigned = StructuredItemsView.GetCollectionItem(spView) as StructuredItem;
                    if (assigned?.Items?.Contains(item) == true)
                    {
                        if (spView is CollectionView cvHost)
                        {
                            // Takes the first grandchild view of whatever type. The second pass
                            // filters for a StructuredItemsView.
                            var inner = cvHost.LogicalChildren.OfType<View>().SelectMany(x => x.LogicalChildren.OfType<View>()).FirstOrDefault();
                            var il = (inner as StructuredItemsView)?.LayoutManager;
                            if (il?.CurrentLayout is not null)
                            {
                                var list = (inner as StructuredItemsView)!.ItemsSource as System.Collections.IList; var idx = list?.IndexOf(item) ?? -1;
                                btnIndex = il.CurrentLayout.FindButtonStripIndexByItemIndex(idx);
                            }
                        }
                        break;
                    }
                }
            }
            // For a MasterCard, the CVV is used when present, otherwise the card number.
            var code = item switch
            {
                jalsaTix.ItemDataLib.Models.MasterCardItem mc => mc.CardCVV ?? mc.CardNumber,
                jalsaTix.ItemDataLib.Models.DiscountCardItem dc => dc.BarcodeData,
                _ => null
            };
            // Other item types, or a null code, show no overlay at all.
            if (code is null) return;

            Rect? combined = null;
            // A failure here is caught separately, so the overlay still appears with null bounds.
            try
            {
                if (RootCollectionView is not null && item is not null)
                {
                    View? host = null;
                    StructuredItemsView? itemsHost = null;
                    View? row = null;
                    View? grid = null;
                    View? col = null;

                    foreach (var spView in RootCollectionView.LogicalChildren.OfType<VisualElement>())
                    {
                        var assigned = StructuredItemsView.GetCollectionItem(spView) as StructuredItem;
                        if (assigned?.Items?.Contains(item) == true)
                        {
                            host = spView as View;

                            if (spView is CollectionView cvHost)
                            {
                                var inner = cvHost.LogicalChildren.OfType<View>()
                                                  .SelectMany(x => x.LogicalChildren.OfType<View>())
                                                  .FirstOrDefault(v => v is StructuredItemsView);
                                if (inner is StructuredItemsView itemsInner)
                                {
                                    host = itemsInner;
                                    itemsHost = itemsInner;
                                    var lm = itemsInner.LayoutManager;
                                    if (lm?.CurrentLayout is not null)
                                    {
                                        var list = itemsInner.ItemsSource as System.Collections.IList;
                                        var index = list?.IndexOf(item) ?? -1;
                                        if (index >= 0)
                                        {
                                            // Exports the row, grid and column views for the
                                            // item's index. Only the grid is used to compute
                                            // combined bounds relative to the host.
                                            lm.CurrentLayout.ExportItemLayoutGridRefs(index, out row, out grid, out col);
                                            if (grid is Grid gRes)
                                                combined = lm.CurrentLayout.ComputeCombinedGridBounds(gRes, host);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    }

                    // When the grid path gave no bounds, bounds are derived from the host's points
                    // instead. This also covers an outer host with no inner items view, where
                    // itemsHost stays null.
                    if (host is not null)
                        combined ??= itemsHost?.LayoutManager?.CurrentLayout?.ComputeCombinedGridBoundsFromHostPoints(host);
                }
            }
            catch { }

            // The service is resolved on every call, and it receives whatever bounds and index
            // were found.
            ServiceManager.GetService<IQRCodeOverlayService>().ShowMiniRoundThumb(code, combined, btnIndex);
        }
        catch { }
    }

    /// <summary>
    /// Attached to each card's SwipeStarted event by the template.
    /// </summary>
    private void SwipeView_SwipeStarted(object? sender, SwipeStartedEventArgs e)
    {
    }

    /// <summary>
    /// Attached to each card's SwipeEnded event by the template.
    /// </summary>
    private void SwipeView_SwipeEnded(object? sender, SwipeEndedEventArgs e)
    {
    }

    /// <summary>
    /// Attached to each card's SwipeChanging event by the template.
    /// </summary>
    private void SwipeView_SwipeChanging(object? sender, SwipeChangingEventArgs e)
    {
    }

    private void ExpanderHeaderV_Tapped(object? sender, TappedEventArgs e)
    {
    }
}
