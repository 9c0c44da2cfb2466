namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Whether a section command may run: standard sections can be neither edited nor deleted, and a
/// section locked by the subscription leads to the subscription offer.
/// </summary>
public static class SectionCommandDecision
{
    public static SectionCommandAvailability Resolve(SectionCommand command, bool isStandard, bool isLocked)
    {
        if (isStandard)
            return SectionCommandAvailability.Unavailable;

        return isLocked ? SectionCommandAvailability.SubscriptionOffer : SectionCommandAvailability.Allowed;
    }
}
