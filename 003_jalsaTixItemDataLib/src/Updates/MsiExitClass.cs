/*
 * Msi exit classes: installed, reboot required, busy, or failed.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum MsiExitClass
    {
        Installed, RebootRequired, Busy, Failed
    }
}
