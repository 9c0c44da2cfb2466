/*
 * Install failure classes: exit code, blocked, or unknown.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum InstallFailureClass
    {
        ExitCode, Blocked, Unknown
    }
}
