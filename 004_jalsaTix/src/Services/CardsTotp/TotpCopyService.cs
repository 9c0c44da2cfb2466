using System.Globalization;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Resources;
using jalsaTix.ViewModels;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Копирование кода строки: выбор текущего или следующего кода по моменту таймлайна, вычисление кода,
/// защищённое копирование в буфер и тост; хранилище и состояние строки не меняются.
/// </summary>
public static class TotpCopyService
{
    public static async Task<bool> CopyAsync(TotpRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (!row.IsKeyValid)
        {
            return false;
        }

        // The moment uses the NTP-corrected clock, so the copied code matches the server's time
        // step.
        TotpMoment moment = TotpTimeline.At(TotpClock.Current.CorrectedUtcNow, row.Parameters.Period);
        TotpCopyChoice choice = TotpCopyDecision.Resolve(moment);
        // The chosen counter may be the next step's when the decision says the current code is
        // about to expire.
        string code = row.Compute(choice.Counter);

        try
        {
            // The code is never written to the store or kept in the row.
            await SecureClipboardService.CopySecretAsync(code, string.Empty, 0);
        }
        catch (Exception ex) // clipboard access may fail; show toast without throwing view model exceptions
        {
            CopyNotifier.Show(string.Format(
                CultureInfo.CurrentCulture,
                AppResource.TOTPCopyFailedMessage,
                ex.GetType().Name));
            return false;
        }

        CopyNotifier.Show(choice.CopyNext
            ? string.Format(CultureInfo.CurrentCulture, AppResource.TotpNextCodeCopied, row.Issuer, choice.ActivatesInSeconds)
            : string.Format(CultureInfo.CurrentCulture, AppResource.TotpCodeCopied, row.Issuer));
        // Tracked only after a successful copy.
        AnalyticsService.TrackTOTPCodeCopied();
        return true;
    }
}
