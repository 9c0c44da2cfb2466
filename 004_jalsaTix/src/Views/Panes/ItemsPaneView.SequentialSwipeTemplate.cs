/*
 * Builds a data template whose sequential discount cards each forward their swipe events and
 * item-action requests to this pane's handlers.
 */
using Microsoft.Maui.Controls;
using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;
using ContentView = Microsoft.Maui.Controls.ContentView;
#nullable enable
namespace jalsaTix.Views.Panes
{
    public partial class ItemsPaneView : ContentView, IPaneView
    {
        private DataTemplate CreateDiscountCardSequentialTemplate()
        {
            // The factory runs for each card the template creates, so every card gets its own
            // subscriptions.
            return new DataTemplate(() =>
            {
                DiscountCardTemplateSequential card = new DiscountCardTemplateSequential();
                card.SwipeStarted += SwipeView_SwipeStarted;
                card.SwipeEnded += SwipeView_SwipeEnded;
                card.SwipeChanging += SwipeView_SwipeChanging;
                // Open, edit, Windows delete and barcode requests are handled by the pane, not the
                // card.
                card.OpenItemRequested += OnOpenItemRequested;
                card.EditItemRequested += OnEditItemRequested;
                card.WindowsDeleteRequested += OnWindowsDeleteRequested;
                card.ShowBarcodeRequested += OnShowBarcodeRequested;
                return card;
            });
        }
    }
}
