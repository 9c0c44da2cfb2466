/*
 * Nineteen update event kinds spanning checks, downloads, verification, offers and install
 * attempts, where CheckStarted is 0 and Reset is 18.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum UpdateEventKind
    {
        CheckStarted, CheckFailed, CheckCompleted, UpToDate, DevBuildDetected,
NotInstalledDetected, DownloadStarted, DownloadProgress, NotEnoughSpace, DownloadFailed,
VerificationFailed, ReadyForInstall, OfferPostponed, DeferredRestored, InstallWaiting,
InstallDeclined, InstallAttemptFailed, InstallAttemptsExhausted, Reset
    }
}
