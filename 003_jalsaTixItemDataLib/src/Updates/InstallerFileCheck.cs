/*
 * Installer file check result: ok, missing, or mismatch.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum InstallerFileCheck
    {
        Ok, Missing, Mismatch
    }
}
