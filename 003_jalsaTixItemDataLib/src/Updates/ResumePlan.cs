/*
 * Resume plans: start fresh, request a range, already complete, or discard the partial download.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ResumePlan
    {
        StartFresh, RequestRange, AlreadyComplete, DiscardPartial
    }
}
