/*
 * Maps a vault item to a form record type by type tests in a fixed order, so the first match wins;
 * null or any unmatched type gives null.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Services.Forms
{
	/// <summary>
	/// Сопоставляет запись сейфа с типом записи формы.
	/// </summary>
	public static class RecordTypeMapping
	{
		public static Nullable<RecordType> Resolve(BaseItem item)
		{
			if (item is Item)
			{
				return RecordType.Password;
			}

			if (item is CreditCard)
			{
				return RecordType.CreditCard;
			}

			if (item is DocumentItem)
			{
				return RecordType.Document;
			}

			if (item is DiscountCard)
			{
				return RecordType.DiscountCard;
			}

			return null;
		}
	}
}
