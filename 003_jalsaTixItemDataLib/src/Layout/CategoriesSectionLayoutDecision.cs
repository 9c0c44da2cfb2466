namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Which parts a Categories section region shows (category grid,
/// sections pane, and the state of the items pane). Pure data: the
/// rule matrix is checkable without the platform project; the XAML
/// only binds the result.
/// </summary>
public readonly record struct CategoriesSectionPlacement(
    bool ShowCategoryGrid,
    bool ShowSectionsPane,
    ItemsPaneState ItemsPane);

/// <summary>
/// Resolves the Categories section's placement from the pane count and
/// the open category's UI state. Pure (see
/// <see cref="CategoriesSectionPlacement"/>).
/// </summary>
public static class CategoriesSectionLayoutDecision
{
    public static CategoriesSectionPlacement Resolve(
        bool categoriesSectionActive,
        ContentPaneCount panes,
        bool isSectionOpen,
        bool hasSelectedCategory)
    {
        if (!categoriesSectionActive)
        {
            return new CategoriesSectionPlacement(false, false, ItemsPaneState.Hidden);
        }

        // A closed section shows only the category grid, whatever the pane count or selection.
        if (!isSectionOpen)
        {
            return new CategoriesSectionPlacement(true, false, ItemsPaneState.Hidden);
        }

        // Single pane has no room for the sections pane, so grid and items pane take turns.
        if (panes == ContentPaneCount.Single)
        {
            // The category grid shows until a category has been selected,
            // then yields to that category's items pane — never both at once.
            return hasSelectedCategory
                ? new CategoriesSectionPlacement(false, false, ItemsPaneState.Content)
                : new CategoriesSectionPlacement(true, false, ItemsPaneState.Hidden);
        }

        // The category grid is hidden, the sections pane is shown, and the
        // items pane shows either the no-items guard (no category selected)
        // or the selected category's items.
        return new CategoriesSectionPlacement(
            false,
            true,
            hasSelectedCategory ? ItemsPaneState.Content : ItemsPaneState.Hint);
    }
}
