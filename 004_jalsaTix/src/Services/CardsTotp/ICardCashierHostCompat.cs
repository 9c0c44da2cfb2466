/*
 * Declares the host interfaces that card and TOTP code calls to show a cashier screen, a toast or
 * a QR export, plus result enums for code lookup, scan steps and PIN checks.
 */
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Services.CardsTotp;

public interface ICardCashierHost
{
    Task ShowCardCashierAsync(DiscountCard card);
}

public interface IToastHost
{
    void ShowToast(string text);
}

public interface ITotpQrExportHost
{
    /// <summary>
    /// Takes the element that gets focus back later and returns a bool outcome.
    /// </summary>
    bool ShowTotpQrExport(jalsaTix.Views.CardsTotp.TotpQrExportView view,
        VisualElement returnFocusTo);
    void CloseTotpQrExport();
}

public enum CodeSourceStatus
{
    Found,
    NotFound,
    Cancelled,
    Unreadable,
    Unsupported
}

public enum TotpScanStepKind
{
    Silent,
    Account,
    Migration,
    Message
}

public enum PinGateResult
{
    Passed,
    Cancelled,
    LockedOut
}
