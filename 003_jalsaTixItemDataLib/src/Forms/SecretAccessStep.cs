/*
 * Two secret access steps, Confirm with value 0 and Gate with value 1.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum SecretAccessStep
    {
        Confirm,
        Gate
    }
}
