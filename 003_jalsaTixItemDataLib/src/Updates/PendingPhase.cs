/*
 * Pending update phases: downloading, ready, deferred, or install failed.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum PendingPhase
    {
        Downloading, Ready, Deferred, InstallFailed
    }
}
