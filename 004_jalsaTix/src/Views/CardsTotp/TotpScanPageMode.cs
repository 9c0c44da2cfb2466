/*
 * Gives the layout modes of the TOTP scan page: the full page, or the camera area alone.
 */
using Microsoft.Maui.ApplicationModel;
using ZXing;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace jalsaTix.Views.CardsTotp
{
    public enum TotpScanPageMode
    {
        Full,

        /// <summary>
        /// Только область камеры.
        /// </summary>
        CameraOnly,
    }

}
