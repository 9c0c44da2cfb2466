/*
 * Gates a protected action behind the vault PIN. A PinGateVerifier built from the shared database
 * path and device key store first decides what is required: None passes at once, while
 * MasterPassword is handled as a lockout. Otherwise a PIN popup runs each entry through the
 * verifier in its callback, and the outcome is recorded in local flags that are read after the
 * popup returns. A lockout shows a message and then locks the vault.
 */
using System.Globalization;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;
using jalsaTix.Views.Popups;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Запрашивает PIN перед защищённым действием; при исчерпании попыток хранилище блокируется.
/// </summary>
public static class PinGateService
{
    public static async Task<PinGateResult> RequireAsync(Page host, string promptMessage)
    {
        ArgumentNullException.ThrowIfNull(host);

        var verifier = new PinGateVerifier(
            BaseViewModel.SharedDataStore.DatabasePath,
            BaseViewModel.SharedDeviceKeyStore,
            null);

        // Only None and MasterPassword return early. Any other requirement goes on to the PIN
        // prompt.
        switch (verifier.ResolveRequirement())
        {
            case PinGateRequirement.None:
                return PinGateResult.Passed;
            case PinGateRequirement.MasterPassword:
                await HandleLockedOutAsync(host);
                return PinGateResult.LockedOut;
        }

        bool passed = false;
        bool lockedOut = false;
        // Declared before it is assigned so that the callback can capture it and close the popup
        // itself.
        PopupPasswordPrompt? popup = null;
        popup = new PopupPasswordPrompt(
            AppResource.LockerPinEnter,
            promptMessage,
            async pin =>
            {
                PinGateVerifyResult result = await verifier.VerifyAsync(pin);
                switch (result.Outcome)
                {
                    case PinGateVerifyOutcome.Passed:
                        passed = true;
                        return null;
                    case PinGateVerifyOutcome.WrongPin:
                        // A wrong PIN returns a message showing the remaining attempts.
                        return string.Format(
                            CultureInfo.CurrentCulture,
                            AppResource.LockerPinIncorrectTextAttemptsLeft,
                            result.AttemptsLeft);
                    // Any other outcome counts as a lockout. The flag is set and the popup is
                    // closed from inside its own callback.
                    default:
                        lockedOut = true;
                        if (popup is not null)
                        {
                            await popup.CloseAsync();
                        }

                        return string.Empty;
                }
            },
            null,
            PasswordPromptKind.Pin);

        // These checks run before the flags are read, so either one yields Cancelled whatever the
        // flags hold.
        if (!await FormDialogService.ShowExclusivePopupAsync(host, popup) || VaultLockService.IsLocked)
        {
            return PinGateResult.Cancelled;
        }

        if (lockedOut)
        {
            await HandleLockedOutAsync(host);
            return PinGateResult.LockedOut;
        }

        // If the popup closed without a passing PIN, the result is Cancelled.
        return passed ? PinGateResult.Passed : PinGateResult.Cancelled;
    }

    private static async Task HandleLockedOutAsync(Page host)
    {
        await FormDialogService.ShowMessageAsync(
            host,
            AppResource.VaultPinAttemptsExhaustedTitle,
            AppResource.VaultPinAttemptsExhausted);
        // The message is shown first, and only then is the vault locked.
        await VaultLockService.LockAsync(LockReason.Manual);
    }
}
