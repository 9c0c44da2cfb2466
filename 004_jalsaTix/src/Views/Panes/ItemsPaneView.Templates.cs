using jalsaTix.Services;
using jalsaTix.Views.ItemViews;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView
{
    /// <summary>
    /// Puts the pane's own row templates over the app-level ones of the same keys (Styles.xaml,
    /// merged into the pane's resources): the factories subscribe every row they build to this
    /// pane's handlers, so the rows' open, edit, move, delete and swipe requests reach it.
    /// </summary>
    private void LoadItemTemplates()
    {
        var sequential = CreateDiscountCardSequentialTemplate();
        var twoColumn = new DataTemplate(LoadDataTemplate);
        Resources["DiscountCardTemplateSequential"] = sequential;
        Resources["DiscountCardTemplateTwoColumn"] = twoColumn;
        // The wide two-column tile, wired as ItemsPaneView.CardTileTemplate (left out) wired it:
        // taps and tile actions go to OnCardTileTapped / OnCardTileActionRequested.
        Resources["DiscountCardTileTemplate"] = new DataTemplate(() =>
        {
            var view = new DiscountCardTileView();
            view.TileTapped += OnCardTileTapped;
            view.ActionRequested += OnCardTileActionRequested;
            return view;
        });
        Resources["ItemTemplateSelector"] = new ItemDataTemplateSelector
        {
            StandardItemTemplate = CreateItemTemplate(),
            DocumentTemplate = CreateDocumentTileTemplate(),
            DiscountCardTemplate = sequential,
            DiscountCardTemplateTwoColumn = twoColumn,
        };
    }
}
