namespace jalsaTix.Views.Panes
{
    /// <summary>
    /// Category grid pane - shows the categories with their colour, lock and swipe settings.
    /// </summary>
    public partial class CategoryGridPaneView : ContentView
    {
    }
}
