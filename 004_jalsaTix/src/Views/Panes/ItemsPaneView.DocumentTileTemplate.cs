/*
 * Builds the template that creates a document tile for each item and routes the tile's edit, open
 * and delete requests to this pane's handlers.
 */
using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView, IPaneView
{
    private DataTemplate CreateDocumentTileTemplate() => new DataTemplate(() =>
    {
        // The factory runs for every tile it creates, so each new tile gets its own handler
        // subscriptions.
        var tile = new DocumentTileView();
        tile.EditItemRequested += OnEditItemRequested;
        tile.OpenItemRequested += OnOpenItemRequested;
        tile.WindowsDeleteRequested += OnWindowsDeleteRequested;
        return tile;
    });
}
