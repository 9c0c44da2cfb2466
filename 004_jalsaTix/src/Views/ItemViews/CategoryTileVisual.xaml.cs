/*
 * Code-behind for a MAUI content view whose constructor loads its XAML-defined layout.
 */
namespace jalsaTix.Views.ItemViews
{
    /// <summary>
    ///     XAML ContentView class.
    /// </summary>
    public partial class CategoryTileVisual : global::Microsoft.Maui.Controls.ContentView
    {
        public CategoryTileVisual()
        {
            // Builds the controls declared in the paired XAML, so code using them must follow this
            // call.
            InitializeComponent();
        }
    }
}
