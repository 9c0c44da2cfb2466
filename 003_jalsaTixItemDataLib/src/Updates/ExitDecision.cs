/*
 * Exit decisions: none, launch the helper on close, or launch the helper now.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ExitDecision
    {
        None, LaunchHelperClose, LaunchHelperNow
    }
}
