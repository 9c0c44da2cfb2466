/*
 * Release check failures, where None is 0 and three other members follow.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ReleaseCheckFailure
    {
        None, BadOrUnsigned, NoTrustedSignature, NewerVersionRequired
    }
}
