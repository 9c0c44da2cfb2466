/*
 * Clipboard clear decision: clear, keep, or not scheduled.
 */
namespace jalsaTix.ItemDataLib.Security
{
    public enum ClipboardClearAction
    {
        Clear, Keep, NotScheduled
    }
}
