/*
 * Installer verdicts, where Ok is 0 and eight other members name the failed check.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum InstallerVerdict
    {
        Ok, SizeMismatch, HashMismatch, Unreadable, UpgradeCodeMismatch, VersionMismatch,
        NotNewer,ArchitectureMismatch, TestModeMismatch
    }
}
