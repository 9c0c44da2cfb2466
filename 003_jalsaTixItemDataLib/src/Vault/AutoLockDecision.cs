using System;

namespace jalsaTix.ItemDataLib.Vault
{
    /// <summary>
    /// Whether the auto-lock should lock the vault now: on any OS lock event, or on the idle timer
    /// once the configured minutes have passed (0 minutes turns the idle lock off).
    /// </summary>
    public static class AutoLockDecision
    {
        /// <summary>
        /// The first timer check after an unlock only restarts the idle count: the idle time
        /// measured while the vault was locked does not count against the new session.
        /// </summary>
        public static bool IsFreshUnlockGracePeriod(bool wasLockedAtLastCheck, bool isLockedNow, OsLockTrigger trigger) =>
            wasLockedAtLastCheck && !isLockedNow && trigger == OsLockTrigger.None;

        public static bool ShouldLock(bool isUnlocked, TimeSpan idle, int minutes, OsLockTrigger trigger)
        {
            if (!isUnlocked)
                return false;
            if (trigger != OsLockTrigger.None)
                return true;
            return minutes > 0 && idle >= TimeSpan.FromMinutes(minutes);
        }
    }
}
