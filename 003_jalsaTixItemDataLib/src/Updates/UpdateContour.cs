/*
 * Update contours, Prod with value 0 and Dev with value 1.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum UpdateContour
    {
        Prod, Dev
    }
}
