using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using ZXing;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace jalsaTix.Views.CardsTotp
{
    /// <summary>
    /// Size preset for a barcode block.
    /// </summary>
    public enum BarcodeBlockSize
    {
        /// <summary>Большой: как в панели.</summary>
        Panel,

        /// <summary>Компактный: как на лицевой стороне дисконтной карты.</summary>
        Compact,
    }
}
