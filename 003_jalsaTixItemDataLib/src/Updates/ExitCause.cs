/*
 * Why the app is exiting: the user, session ending, or the restart manager.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ExitCause
    {
        User, SessionEnding, RestartManager
    }
}
