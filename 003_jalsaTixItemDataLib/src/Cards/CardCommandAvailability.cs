namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// Whether a card command runs, is hidden, or leads to an offer of the full app or a subscription.
/// </summary>
public enum CardCommandAvailability
{
    Allowed,
    Hidden,
    OpenFullAppOffer,
    SubscriptionOffer
}
