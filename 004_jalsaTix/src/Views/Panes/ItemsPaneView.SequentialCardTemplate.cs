/*
 * Builds the data template for sequential discount cards, connecting each new card's swipe events
 * and its open, edit, delete and barcode requests to this pane's handlers.
 */
using System.Net.Http;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui.Controls;
using ZXing.Net.Maui;

namespace jalsaTix.Views.Panes;

    public partial class ItemsPaneView : ContentView, IPaneView
    {
        private DataTemplate CreateDiscountCardSequentialTemplate()
        {
            // The factory runs for each card the template creates, so every instance gets its own
            // subscriptions.
            return new DataTemplate(() =>
            {
                var card = new DiscountCardTemplateSequential();
                card.SwipeStarted += SwipeView_SwipeStarted;
                card.SwipeEnded += SwipeView_SwipeEnded;
                card.SwipeChanging += SwipeView_SwipeChanging;
                // Each card starts with swiping turned off, though its swipe events are already
                // subscribed.
                card.SetValue(DiscountCardTemplateSequential.IsSwipeEnabledProperty, false);
                card.OpenItemRequested += OnOpenItemRequested;
                card.EditItemRequested += OnEditItemRequested;
                card.WindowsDeleteRequested += OnWindowsDeleteRequested;
                card.ShowBarcodeRequested += OnShowBarcodeRequested;
                return card;
            });
        }
    }
