using System;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Pure policy for the launcher's reconcile step, which compares the
/// shortcut's pin state with the tracking flags. It has no I/O and no
/// Win32 references, so it can be tested without the Windows runtime.
///
/// After this app asks Windows to pin the Quick Access shortcut,
/// Windows can go on reporting NotPinned for a while (up to about
/// 24 h of UI lag). That reading is treated as "pending", not as
/// "the user removed it".
///
/// So a NotPinned reading within the grace window after a pin request
/// leaves the feature on. The feature is disabled on a NotPinned
/// reading once the grace window has passed, when the pin was already
/// observed, or when no pin was ever requested.
/// </summary>
public static class DiscountShortcutReconcileDecision
{
    /// <summary>
    /// Twenty-four hours matches the longest expected shell lag between a pin request and a Pinned
    /// reading; callers can pass a shorter grace for tests.
    /// </summary>
    public static readonly TimeSpan DefaultPinConfirmationGrace = TimeSpan.FromHours(24);

    /// <summary>
    /// Decides what the reconcile step should do given the current
    /// shell state, the persisted tracking flags, the current UTC
    /// time, and the grace window (defaults to 24 h). Pure — has
    /// no side effects, takes no I/O hooks.
    /// </summary>
    public static DiscountShortcutReconcileAction Determine(
        DiscountShortcutPinState pinState,
        DiscountShortcutPinTracking tracking,
        DateTime nowUtc,
        TimeSpan? grace = null)
    {
        switch (pinState)
        {
            case DiscountShortcutPinState.Pinned:
                // Record the first Pinned observation so that a later
                // NotPinned reading counts as a user revocation.
                return tracking.PinObserved
                    ? DiscountShortcutReconcileAction.None
                    : DiscountShortcutReconcileAction.MarkPinObserved;

            case DiscountShortcutPinState.NotPinned:
                // Checked before the request time so a revocation after a seen pin disables at
                // once, even inside the grace window.
                if (tracking.PinObserved)
                {
                    // Pinned was seen before, so the user removed it.
                    return DiscountShortcutReconcileAction.DisableFeature;
                }
                if (tracking.PinRequestedAtUtc is null)
                {
                    // No pin was ever requested; turn the feature off so
                    // the checkbox matches reality.
                    return DiscountShortcutReconcileAction.DisableFeature;
                }
                // A request time later than nowUtc gives a negative span, which is below any
                // positive grace, so the feature stays on.
                var timeSincePinRequest = nowUtc - tracking.PinRequestedAtUtc.Value;
                var actualGrace = grace ?? DefaultPinConfirmationGrace;
                // Strict less-than: a reading at exactly the grace boundary already disables the
                // feature.
                if (timeSincePinRequest < actualGrace)
                {
                    // Still within grace; pin is probably still settling.
                    return DiscountShortcutReconcileAction.None;
                }
                return DiscountShortcutReconcileAction.DisableFeature;

            // States other than Pinned and NotPinned never change the tracking flags or the
            // feature.
            default:
                // Any other state leaves the checkbox where it is.
                return DiscountShortcutReconcileAction.None;
        }
    }
}
