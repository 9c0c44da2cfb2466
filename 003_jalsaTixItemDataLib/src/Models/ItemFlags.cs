/*
 * Item markers NORMAL 0 and DELETE 2, sharing the numbers CategoryFlags uses.
 */
namespace jalsaTix.ItemDataLib.Models
{
	public enum ItemFlags
	{
		NORMAL = 0,
        DELETE = 2
    }
}
