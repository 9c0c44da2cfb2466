using System;

namespace jalsaTix.ItemDataLib.Subscriptions;

/// <summary>
/// Evaluates whether a subscription is currently active given stored
/// SubscriptionId and ExpiresAt values.
///
/// The "active" condition is UNCONDITIONAL at the SubscriptionId level:
///   SubscriptionId is not empty
///   AND (ExpiresAt is null OR expires in the future).
/// </summary>
public static class SubscriptionActivityEvaluator
{
    /// <summary>
    /// Returns true when the subscription should be treated as ACTIVE for UI purposes.
    /// </summary>
    public static bool IsActive(string? subscriptionId, DateTime? expiresAtUtc)
    {
        // A null and an empty id both count as no subscription; a whitespace-only id passes this
        // check and can still count as active.
        if (string.IsNullOrEmpty(subscriptionId))
            return false;

        // ExpiresAt null → no expiry set; treat as active.
        if (expiresAtUtc == null)
            return true;

        // Strictly later than now, so an expiry equal to the current instant is already inactive.
        return expiresAtUtc.Value > DateTime.UtcNow;
    }

    /// <summary>
    /// Convenience overload: parse raw string fields first, then evaluate.
    /// The raw ExpiresAt is the string representation of a Windows FILETIME value
    /// (100-ns intervals since 1601-01-01 UTC).  See ParseStoredExpiresAt for details.
    /// </summary>
    public static bool IsActive(string? subscriptionId, string? expiresAtRaw)
        => IsActive(subscriptionId, ParseStoredExpiresAt(expiresAtRaw));

    /// <summary>
    /// Parses the stored ExpiresAt value back to UTC DateTime, or returns null.
    /// The stored value is a FILETIME number and is decoded via DateTime.FromFileTimeUtc.
    ///
    /// Returns null when expiresAtRaw is null/empty or cannot be parsed.
    /// </summary>
    public static DateTime? ParseStoredExpiresAt(string? expiresAtRaw)
    {
        if (string.IsNullOrEmpty(expiresAtRaw))
            return null;

        // Non-numeric text, including a formatted date, yields null, which IsActive then treats as
        // no expiry.
        if (!long.TryParse(expiresAtRaw, out long fileTime))
            return null;

        try
        {
            return DateTime.FromFileTimeUtc(fileTime);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Negative numbers and values past DateTime.MaxValue throw here, and they are reported
            // as unparseable instead of failing the caller.
            return null;
        }
    }
}
