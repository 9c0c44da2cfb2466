using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.ItemViews;

/// <summary>Action published from a <see cref="TotpRowView"/>, so a host page can react.</summary>
public sealed class TotpRowActionEventArgs : EventArgs
{
    /// <summary>
    /// Stores the arguments exactly as given, with no null checks, so handlers cannot assume Row,
    /// Action or Source are non-null.
    /// </summary>
    public TotpRowActionEventArgs(TotpRowViewModel row, ItemAction action, VisualElement source)
    {
        Row = row;
        Action = action;
        // Source lets the host page position a response next to the element that raised the
        // action.
        Source = source;
    }

    public TotpRowViewModel Row { get; }

    public ItemAction Action { get; }

    /// <summary>The element the action came from.</summary>
    public VisualElement Source { get; }
}
