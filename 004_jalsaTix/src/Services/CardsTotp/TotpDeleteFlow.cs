using System.Globalization;
using jalsaTix.Resources;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Подтверждённое удаление TOTP‑записи (общее для плитки и строки списка).
/// </summary>
public static class TotpDeleteFlow
{
    /// <summary>
    /// Спрашивает подтверждение для конкретной записи, удаляет её через общее хранилище
    /// и сообщает об изменении списка TOTP.
    /// </summary>
    public static async Task<bool> ConfirmAndDeleteAsync(Page host, TotpRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(row);

        string message = string.Format(CultureInfo.CurrentCulture, AppResource.TOTPDeleteQuestion, row.Issuer);
        if (!await FormDialogService.ConfirmAsync(
                host,
                AppResource.TOTPDeleteTitle,
                message,
                AppResource.ItemDeleteOK,
                AppResource.ItemDeleteCancel))
        {
            return false;
        }

        // The row is removed in storage only; listeners reload through the Changed signal raised
        // next.
        await BaseViewModel.SharedDataStore.DeleteItemAsync(row.Item);
        AnalyticsService.TrackTOTPDeleted();
        // Raised after the delete finishes, so a reload sees the removal.
        TotpDataEvents.RaiseChanged();
        return true;
    }
}
