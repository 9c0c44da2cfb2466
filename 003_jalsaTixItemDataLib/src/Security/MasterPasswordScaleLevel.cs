/*
 * Master password scale ordered from Empty at 0 up to Excellent at 4.
 */
namespace jalsaTix.ItemDataLib.Security
{
    public enum MasterPasswordScaleLevel
    {
        Empty, Weak, Medium, Strong, Excellent
    }
}
