/*
 * Pending notice kinds, either install failed or updated.
 */
using static System.Net.Mime.MediaTypeNames;

namespace jalsaTix.ItemDataLib.Updates
{
    public enum PendingNoticeKind
    {
        InstallFailed, Updated
    }
}
