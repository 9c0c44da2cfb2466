namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Sentinel for the trailing "new category" tile of the Categories
/// directory. NOT a <c>CategoryDto</c>: it carries no category
/// identity, so it can't be written to per-category state (selection,
/// per-category sub-selection, LastOpenedCategoryId) nor used as a
/// filter key. Framework-free.
/// </summary>
public sealed class AddCategoryTile
{
    /// <summary>
    /// Private constructor plus a single instance lets views test for the tile by reference.
    /// </summary>
    private AddCategoryTile() { }

    public static readonly AddCategoryTile Instance = new();
}
