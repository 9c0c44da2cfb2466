/*
 * OS lock triggers, where None is 0 and five other members run from WorkstationLocked to Manual.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum OsLockTrigger
    {
        None, WorkstationLocked, SessionEnding, Suspend, WindowClosed, Manual
    }
}
