/*
 * Stores one pending subscription intent that can be set, read, checked and cleared.
 */
using jalsaTix.Models;

namespace jalsaTix.Services.Subscriptions;

public interface IPendingSubscriptionService
{
    void SetIntent(string productId, string subscriptionType, string? sourcePage);
    PendingSubscriptionIntent? GetIntent();
    bool HasPendingIntent();
    void ClearIntent();
}
