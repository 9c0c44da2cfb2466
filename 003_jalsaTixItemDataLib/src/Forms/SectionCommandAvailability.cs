/*
 * Whether a section command is allowed, unavailable, or shown as a subscription offer.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum SectionCommandAvailability
    {
        Allowed,
        Unavailable,
        SubscriptionOffer
    }
}
