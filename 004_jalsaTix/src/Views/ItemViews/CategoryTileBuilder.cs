using jalsaTix.Services;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.ItemViews
{
    /// <summary>
    /// Builds a category tile: a full-size icon image (scaled/cropped to fill the area from the
    /// centre) with a centred translucent label strip; the whole tile is the button.
    /// </summary>
    internal static class CategoryTileBuilder
    {
        /// <summary>Creates the tile border; <paramref name="fill"/> is the wrapping border whose
        /// corner radius follows the layout rounding; <paramref name="visual"/> renders the tile bitmap.</summary>
        public static Border Build(out Border fill, out CategoryTileVisual visual)
        {
            visual = new CategoryTileVisual();
            fill = new Border { Content = visual };
            // A dynamic resource lets the style follow theme switches at runtime.
            fill.SetDynamicResource(VisualElement.StyleProperty, "BorderCategory");
            // A local value outranks the style, so the bitmap fills the border edge to edge.
            fill.Padding = new Thickness(0);
            var tile = new Border { Content = fill };
            tile.SetDynamicResource(VisualElement.StyleProperty, "LayoutBorderCategory");
            return tile;
        }
    }
}
