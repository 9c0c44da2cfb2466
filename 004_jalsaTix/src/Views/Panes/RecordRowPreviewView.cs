/*
 * Shows a live preview row for an IRecordPreviewSource's working item. A RecordPreviewFeed wraps
 * the source, and each Changed event rebinds the single row view to the feed's current item and
 * sets its opacity from the placeholder state. Documents use a DocumentTileView, and other items
 * use a StandardItemTemplate in preview mode. Detach stops the updates.
 */
using jalsaTix.Services.Forms;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Views.ItemViews;
using MauiControls = Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes;

/// <summary>
/// Shows the record's own row template as a live preview of the working item fed
/// by an inline form.  Detach stops listening to the feed.
/// </summary>
public sealed class RecordRowPreviewView : MauiControls.ContentView
{
    private readonly RecordPreviewFeed _feed;
    private readonly MauiControls.View _row;

    public RecordRowPreviewView(IRecordPreviewSource source)
    {
        _feed = new RecordPreviewFeed(source);
        // The row type is fixed by the working item at construction; later feed items reuse this
        // row.
        _row = CreateRow(source.WorkingItem);
        Content = _row;
        _feed.Changed += OnFeedChanged;
        Apply();
    }

    public void Detach()
    {
        _feed.Changed -= OnFeedChanged;
        _feed.Detach();
    }

    private static MauiControls.View CreateRow(BaseItem working)
    {
        if (working is DocumentItem)
        {
            var tile = new DocumentTileView();
            tile.EnterPreviewMode();
            return tile;
        }

        var row = new StandardItemTemplate();
        row.EnterPreviewMode();
        return row;
    }

    private void OnFeedChanged(object? sender, EventArgs e) => Apply();

    private void Apply()
    {
        var item = _feed.Current;
        // A null current item leaves the previous binding and opacity in place.
        if (item is null) return;
        _row.Opacity = RowPreviewDecision.ResolveOpacity(_feed.IsPlaceholder);
        // Clearing first forces the bindings to refresh even when the feed returns the same item
        // instance.
        _row.BindingContext = null;
        _row.BindingContext = item;
    }
}
