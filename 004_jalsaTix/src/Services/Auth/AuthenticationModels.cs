/*
 * Declares enums and interfaces shared by account and sign-in code. They cover account window
 * modes, start screens and result kinds, autofill hints and token refresh status. There is also a
 * host that shows and closes the account window, and a target for PIN keypad commands.
 */
namespace jalsaTix.Services.Auth;

public enum AccountWindowMode
{
    Welcome,
    Picker
}

public enum AccountWindowResultKind
{
    VkIdChosen,
    GoogleChosen,
    EmailSignedIn,
    Dismissed,
    AlreadyOpen
}

public enum AccountWindowStart
{
    Choice,
    SignIn,
    Register
}

public enum AutofillHintKind
{
    None,
    Email,
    NewPassword,
    CurrentPassword,
    OneTimeCode
}

public enum RefreshStatus
{
    Success,
    ReloginRequired,
    Failed,
}

public interface IAccountWindowHost
{
    bool ShowAccountWindow(Microsoft.Maui.Controls.View content, Microsoft.Maui.Controls.VisualElement returnFocusTo);

    void CloseAccountWindow();
}

public interface IPinKeyboardTarget
{
    Microsoft.Maui.Controls.Page OwnerPage { get; }

    bool HandleKey(
        jalsaTix.ItemDataLib.Vault.PinKeyCommand command,
        int digit);
}
