/*
 * Shows a TOTP row's secret as a QR code, but only after a confirmation dialog and a PIN gate, and
 * it checks the vault lock again after each awaited step. The otpauth URI is rendered to PNG bytes
 * sized to the screen scale. The result goes either to an overlay on an ITotpQrExportHost or to a
 * page pushed onto the navigation stack, together with a screen capture guard. If the export stops
 * after rendering, the PNG bytes are zeroed, and the guard is disposed when nothing was shown.
 * Analytics are recorded only after a successful presentation.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using jalsaTix.Resources;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;
using jalsaTix.Views.CardsTotp;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// "Показать и сохранить QR": показывает QR-код с TOTP-ключом.
/// Здесь только координация: подтверждение, PIN-гейт, рендер и выбор
/// презентации через <see cref="ITotpQrExportHost"/>.
/// </summary>
public static class TotpExportService
{
    // Сторона QR в dip; в пикселях умножается на масштаб экрана.
    private const int QrSizeDip = 240;

    /// <summary>
    /// One instance shared by every export.
    /// </summary>
    private static readonly BarcodeService s_barcodeService = new();

    public static async Task ExportAsync(Page host, TotpRowViewModel row, VisualElement? returnFocusTo)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(row);

        if (!row.IsKeyValid)
        {
            return;
        }

        // The lock is checked after the dialog because the vault may lock while the user is
        // answering.
        if (!await FormDialogService.ConfirmAsync(
                host,
                string.Format(CultureInfo.CurrentCulture, AppResource.TotpExportConfirmTitle, row.Issuer),
                AppResource.TotpExportConfirmText,
                AppResource.TotpExportConfirmShow,
                AppResource.Cancel)
            || VaultLockService.IsLocked)
        {
            return;
        }

        if (await PinGateService.RequireAsync(host, AppResource.TotpExportPinPrompt) != PinGateResult.Passed
            || VaultLockService.IsLocked)
        {
            return;
        }

        var png = await RenderQrAsync(host, row);
        if (png is null)
        {
            return;
        }

        // Блокировка могла случиться, пока рисовался/запрашивался PIN.
        if (VaultLockService.IsLocked)
        {
            // Zeroes the rendered image so the key's QR is not left in memory.
            Array.Clear(png);
            return;
        }

        // The guard is acquired before presenting and passed to the view or page; it is disposed
        // here only when presentation fails.
        var guard = ScreenCaptureGuard.Acquire();
        if (!Present(host, row, png, guard, returnFocusTo))
        {
            guard.Dispose();
            Array.Clear(png);
            return;
        }

        AnalyticsService.TrackTOTPExported();
    }

    // URI собирается через OtpAuthUri.Build, QR рисуется BarcodeService.
    private static async Task<byte[]?> RenderQrAsync(Page host, TotpRowViewModel row)
    {
        var uri = OtpAuthUri.Build(new TotpAccountData(
            row.Issuer,
            row.Account,
            TotpSecret.Normalize(row.Item.Secret),
            row.Parameters));

        var scale = ScreenScaleProvider.GetScale(host);
        // Example: at scale 2.625 the side is ceil(240 × 2.625) = 630 px; at scale 1.5 it is 360
        // px; a zero or negative scale falls back to 240 px.
        var sizePx = (int)Math.Ceiling(QrSizeDip * (scale > 0 ? scale : 1d));

        return await s_barcodeService.GenerateBarcodeAsync(uri, "QR", sizePx, sizePx);
    }

    private static bool Present(Page host, TotpRowViewModel row, byte[] png, IDisposable guard, VisualElement? returnFocusTo)
    {
        // Хост с оверлеем показывает QR поверх себя, иначе — отдельная
        // страница в навигации.
        if (host is ITotpQrExportHost overlayHost)
        {
            var view = new TotpQrExportView();
            view.Show(row.Issuer, row.Account, png, guard);
            // The view's close request is forwarded to the host that shows it.
            view.CloseRequested += (_, _) => overlayHost.CloseTotpQrExport();

            if (overlayHost.ShowTotpQrExport(view, returnFocusTo))
            {
                return true;
            }

            // The host refused the overlay; the caller then disposes the guard and clears the PNG.
            view.Release();
            return false;
        }

        if (host.Navigation is null)
        {
            return false;
        }

        // The push is not awaited, so true is returned right away and an error from the push is
        // not seen here.
        _ = host.Navigation.PushAsync(new TotpQrExportPage(row.Issuer, row.Account, png, guard));
        return true;
    }
}
