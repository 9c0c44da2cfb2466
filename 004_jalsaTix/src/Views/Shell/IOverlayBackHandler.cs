/*
 * Declares the back-key hook for overlays and the three overlay kinds: cashier, TOTP QR and
 * account.
 */
namespace jalsaTix.Views.Shell;

public interface IOverlayBackHandler
{
    bool TryHandleBack();
}

public enum OverlayKind
{
    Cashier,
    TotpQr,
    Account
}
