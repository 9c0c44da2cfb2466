/*
 * Nine update failure reasons with no None member, so the default value is CheckUnreachable.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum UpdateFailureReason
    {
        CheckUnreachable, CheckInvalid, NotAuthentic, NotEnoughSpace,
VerificationFailed, Interrupted, InstallFailed, UnsupportedArchitecture, NewerVersionRequired
    }
}
