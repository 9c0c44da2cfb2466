/*
 * Carries one Quick Access discount-card load: a status, a reason, the cards and an optional
 * update time.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>Discount-card Quick Access load outcome for the active vault.</summary>
public sealed class DiscountQuickAccessLoadResult
{
    public DiscountMirrorLoadStatus Status { get; init; }

    public DiscountMirrorInvalidReason Reason { get; init; }

    /// <summary>
    /// Defaults to an empty array, so Cards is non-null unless an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<DiscountCard> Cards { get; init; } = Array.Empty<DiscountCard>();

    public DateTime? UpdatedAtUtc { get; init; }
}
