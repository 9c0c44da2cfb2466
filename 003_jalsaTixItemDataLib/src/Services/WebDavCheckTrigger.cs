/*
 * What triggers a WebDav check: password unfocus, pressing Enter, or pressing Continue.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum WebDavCheckTrigger
    {
        PasswordUnfocused,
        EnterPressed,
        ContinuePressed
    }
}
