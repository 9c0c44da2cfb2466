/*
 * Ten update UI phases, from Idle at 0 to Failed at 9.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum UpdateUiPhase
    {
        Idle, Checking, UpToDate, DevBuildNotice, NotInstalledNotice,
Downloading, Ready, Deferred, WaitingInstall, Failed
    }
}
