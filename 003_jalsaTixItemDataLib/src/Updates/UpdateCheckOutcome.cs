/*
 * Eight update check outcomes, from UpToDate at 0 to InvalidRelease at 7.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum UpdateCheckOutcome
    {
        UpToDate, DevBuildNotice, NotInstalledNotice, StartDownload, ContinueCurrent,
        ReplaceCurrent, SkipRejected, InvalidRelease
    }
}
