/*
 * Each call builds a new wide row and subscribes this pane's handlers to the row's action and
 * focus events.
 */
using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;

namespace jalsaTix.Views.Panes;

public partial class TotpPaneView : ContentView, IPaneView
{
    private object LoadDataTemplate()
    {
        var row = new TotpRowWideView();
        row.ActionRequested += OnRowActionRequested;
        row.RowFocused += OnRowFocusedSelect;
        return row;
    }
}
