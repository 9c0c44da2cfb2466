namespace jalsaTix.ItemDataLib.Models
{
	/// <summary>
	/// Record flag as UniDataStore writes it to any table; values match CategoryFlags.DEFAULT and
	/// CategoryFlags.DELETE / ItemFlags.DELETE.
	/// </summary>
	public enum ERecordFlag
	{
		Standart = 1,
		Delete = 2
	}
}
