using System;

namespace jalsaTix.ItemDataLib.Subscriptions;

/// <summary>
/// Single, pure implementation of the resolution of the server's subscription fields
/// into the values that get stored. The normalization (null → empty for
/// name/purchaseId/source, MinValue for expiresAt, ToLower for type) can be
/// unit-tested on its own. The subscription id is passed through as given.
/// </summary>
public static class SubscriptionSyncFieldsResolver
{
    /// <summary>
    /// Resolved field set that is applied and saved for a subscription.
    /// </summary>
    public readonly record struct ResolvedFields(
        string SubscriptionId,
        string SubscriptionName,
        int MaxDevices,
        string PurchaseId,
        DateTime ExpiresAt,
        string Source,
        string Type);

    /// <summary>
    /// Normalizes the server's subscription fields. serverSubscriptionType may be null,
    /// so the ?.-null-conditional ToLower contract is testable too.
    /// </summary>
    public static ResolvedFields Resolve(
        string? serverSubscriptionId,
        string? serverSubscriptionName,
        int serverMaxDevices,
        string? serverPurchaseId,
        DateTime? serverExpiresAt,
        string? serverSource,
        string? serverSubscriptionType)
    {
        // The id is not normalised; a null here is stored as null despite the non-nullable field,
        // and the ! only silences the compiler.
        var id = serverSubscriptionId;
        var name = serverSubscriptionName ?? string.Empty;
        var maxDevices = serverMaxDevices;
        var purchaseId = serverPurchaseId ?? string.Empty;
        // A missing expiry becomes MinValue, not null, so the stored value is a past date rather
        // than "no expiry".
        var expires = serverExpiresAt ?? DateTime.MinValue;
        var source = serverSource ?? string.Empty;
        // Operator precedence puts ?? outermost, so a null server type
        // always becomes an empty type.
        var type = serverSubscriptionType?.ToLower() ?? string.Empty;

        // MaxDevices is passed through unchanged, so zero or negative server values are kept as
        // sent.
        return new ResolvedFields(id!, name, maxDevices, purchaseId, expires, source, type);
    }
}
