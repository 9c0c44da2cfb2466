/*
 * Five offer decisions, from NotNeeded at 0 to Show at 4.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum OfferDecision
    {
        NotNeeded, AlreadyShownRecently, WaitNotice, WaitScreen, Show
    }
}
