/*
 * Exit intent, either a plain close or installing now.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ExitIntent
    {
        Close, InstallNow
    }
}
