namespace jalsaTix.Views.Panes;

public partial class CategoryGridPaneView
{
    /// <summary>
    /// Sets the pane's own row templates, whose factories subscribe every tile they build to this
    /// pane's handlers: the swipeable tile for the list, and the desktop card (hover buttons,
    /// context menu) in place of the category template of the app's WideItemTemplateSelector.
    /// </summary>
    private void LoadCategoryTemplates()
    {
        var appSelector = (CategoryGridItemTemplateSelector)Resources["WideItemTemplateSelector"];
        Resources["WideItemTemplateSelector"] = new CategoryGridItemTemplateSelector
        {
            CategoryTemplate = CreateCategoryCardTemplate(),
            AddTileTemplate = appSelector.AddTileTemplate,
        };
        CategoriesListView.ItemTemplate = CreateCategoryItemTemplate();
    }
}
