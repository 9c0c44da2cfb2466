/*
 * Category markers NORMAL 0, DEFAULT 1 and DELETE 2, declared as a plain enum without [Flags].
 */
namespace jalsaTix.ItemDataLib.Models
{
	public enum CategoryFlags
	{
		NORMAL = 0,
		DEFAULT = 1,
        DELETE = 2
    }
}
