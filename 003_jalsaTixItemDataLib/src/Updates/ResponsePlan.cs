/*
 * Six plans for handling a download response, from Write to Fail.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ResponsePlan
    {
        Write, AppendFromOffset, RewriteFromZero, RetryFresh, SizeMismatch, Fail
    }
}
