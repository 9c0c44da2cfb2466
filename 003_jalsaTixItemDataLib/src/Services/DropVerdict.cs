/*
 * Drop verdicts, either Accept or one of four rejection reasons.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum DropVerdict
    {
        Accept, RejectLocked, RejectTooMany, RejectTooLarge, RejectUnsupported
    }
}
