/*
 * Maps a card command to its availability from two flags: whether the card is locked and whether
 * it is shown in quick access. Showing the card to a cashier and copying its number are allowed in
 * every case. Quick access hides editing, deleting and adding. Opening a locked card offers the
 * full app in quick access and a subscription elsewhere.
 */
namespace jalsaTix.ItemDataLib.Cards;

public static class CardCommandDecision
{
    public static CardCommandAvailability Resolve(CardCommand command, bool isLocked, bool isQuickAccess)
    {
        // A value outside the listed commands throws instead of falling back to some availability.
        return command switch
        {
            CardCommand.Open => ResolveOpen(isLocked, isQuickAccess),
            CardCommand.ShowToCashier or CardCommand.CopyNumber => CardCommandAvailability.Allowed,
            CardCommand.Edit or CardCommand.Delete => ResolveMutating(isLocked, isQuickAccess),
            CardCommand.Add => isQuickAccess ? CardCommandAvailability.Hidden : CardCommandAvailability.Allowed,
            _ => throw new ArgumentOutOfRangeException(nameof(command), command, "Неизвестная команда над картой.")
        };
    }

    private static CardCommandAvailability ResolveOpen(bool isLocked, bool isQuickAccess)
    {
        if (isQuickAccess)
        {
            return isLocked ? CardCommandAvailability.OpenFullAppOffer : CardCommandAvailability.Allowed;
        }

        return isLocked ? CardCommandAvailability.SubscriptionOffer : CardCommandAvailability.Allowed;
    }

    private static CardCommandAvailability ResolveMutating(bool isLocked, bool isQuickAccess)
    {
        if (isQuickAccess)
        {
            return CardCommandAvailability.Hidden;
        }

        return isLocked ? CardCommandAvailability.SubscriptionOffer : CardCommandAvailability.Allowed;
    }
}
