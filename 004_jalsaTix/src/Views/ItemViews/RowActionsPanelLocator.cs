using Microsoft.Maui.Controls;

namespace jalsaTix.Views.ItemViews;

/// <summary>
/// Finds the RowActionsPanel that belongs to an item row, starting from an element in that row.
/// A Border anchor is searched through its content layout; otherwise the anchor's parent layout is searched.
/// </summary>
internal static class RowActionsPanelLocator
{
    /// <summary>
    /// Returns null when the anchor is null, or when no panel is found. A Border whose content
    /// isn't a Layout falls through to the sibling search in its parent.
    /// </summary>
    public static RowActionsPanel? FindNear(Element? anchor)
    {
        // A Border anchor holds the row's layout as its content.
        if (anchor is Border border && border.Content is Layout content)
            return FindInChildren(content);

        // Otherwise the panel is a sibling of the anchor.
        if (anchor?.Parent is Layout grid)
            return FindInChildren(grid);

        return null;
    }

    private static RowActionsPanel? FindInChildren(Layout layout)
    {
        // Only direct children are checked, so a panel nested deeper isn't found. The first match
        // wins when several exist.
        foreach (var child in layout.Children)
        {
            if (child is RowActionsPanel panel)
                return panel;
        }
        return null;
    }
}
