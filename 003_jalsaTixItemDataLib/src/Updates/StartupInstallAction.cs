/*
 * Startup install actions: none, install at startup, or resume the download.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum StartupInstallAction
    {
        None, InstallAtStartup, ResumeDownload
    }
}
