using Microsoft.Maui.Controls.Shapes;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Storage;

namespace jalsaTix.Views.CardsTotp
{
    /// <summary>
    /// Размер лицевой стороны карты.
    /// </summary>
    public enum CardFaceSize
    {
        /// <summary>
        /// Tile is used in lists; the other two match the barcode block sizes.
        /// </summary>
        Tile,
        Panel,
        Compact,
    }
}
