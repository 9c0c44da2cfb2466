/*
 * Chooses a grid cell template per item, telling the add tile apart from ordinary category
 * entries.
 */
using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.Views.Panes;

public sealed class CategoryGridItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate CategoryTemplate { get; set; } = null!;
    public DataTemplate AddTileTemplate { get; set; } = null!;

    /// <summary>
    /// Only AddCategoryTile instances get AddTileTemplate; any other item, null included, falls
    /// back to CategoryTemplate.
    /// </summary>
    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        => item is AddCategoryTile ? AddTileTemplate : CategoryTemplate;
}
