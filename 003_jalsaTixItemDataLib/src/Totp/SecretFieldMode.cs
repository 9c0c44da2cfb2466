/*
 * Secret field modes: masked, revealed, or being edited.
 */
namespace jalsaTix.ItemDataLib.Totp
{
    public enum SecretFieldMode
    {
        Masked, Revealed, Editing
    }
}
