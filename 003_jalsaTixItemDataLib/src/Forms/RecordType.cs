/*
 * Six record types, Password through Pgp, whose implicit values 0 to 5 follow declaration order.
 */
using System.Security.Cryptography;

namespace jalsaTix.ItemDataLib.Forms
{
	public enum RecordType
	{
        Password,
        CreditCard,
        Document,
        DiscountCard,
        Totp,
        Pgp
    }
}
