namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Persisted tracking flags of the Quick Access shortcut: whether Pinned was ever observed and
/// when a pin was last requested (null: never).
/// </summary>
public readonly record struct DiscountShortcutPinTracking(bool PinObserved, DateTime? PinRequestedAtUtc);
