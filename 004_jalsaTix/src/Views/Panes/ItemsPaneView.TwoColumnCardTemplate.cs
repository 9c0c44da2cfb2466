/*
 * Builds one two-column discount card for the items pane, connecting its swipe events and its
 * open, edit, delete and barcode requests to the pane's own handlers.
 */
using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes
{
    public partial class ItemsPaneView : ContentView, IPaneView
    {
        internal object LoadDataTemplate()
        {
            var swipeView = new DiscountCardTemplateTwoColumn();

            swipeView.SwipeStarted += SwipeView_SwipeStarted;
            swipeView.SwipeEnded += SwipeView_SwipeEnded;
            swipeView.SwipeChanging += SwipeView_SwipeChanging;

            // Each new card starts with swiping turned off, even though its swipe handlers are
            // already attached.
            swipeView.SetValue(DiscountCardTemplateTwoColumn.IsSwipeEnabledProperty, false);

            swipeView.OpenItemRequested += OnOpenItemRequested;
            swipeView.EditItemRequested += OnEditItemRequested;
            swipeView.WindowsDeleteRequested += OnWindowsDeleteRequested;
            swipeView.ShowBarcodeRequested += OnShowBarcodeRequested;

            // A fresh card is returned on every call.
            return swipeView;
        }
    }
}
