/*
 * Builds the item row template for this pane, so that each row's swipe, edit, move, open,
 * activation and Windows delete events go to handlers on the pane.
 */
namespace jalsaTix.Views.Panes;

using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;

public partial class ItemsPaneView : ContentView, IPaneView {
    private DataTemplate CreateItemTemplate() {
        // The factory runs for each row view the template creates, so every StandardItemTemplate
        // gets its own subscriptions to these handlers.
        return new DataTemplate(() => {
            var template = new StandardItemTemplate();
            template.SwipeStarted += SwipeView_SwipeStarted;
            template.SwipeEnded += SwipeView_SwipeEnded;
            template.SwipeChanging += SwipeView_SwipeChanging;
            template.EditItemRequested += OnEditItemRequested;
            template.MoveItemRequested += OnMoveItemRequested;
            template.OpenItemRequested += OnOpenItemRequested;
            template.RowActivated += OnRowActivated;
            template.WindowsDeleteRequested += OnWindowsDeleteRequested;
            return template;
        });
    }
}
