/*
 * What a gate demands: nothing, a PIN, or the master password.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum PinGateRequirement
    {
        None,
        Pin,
        MasterPassword
    }
}
