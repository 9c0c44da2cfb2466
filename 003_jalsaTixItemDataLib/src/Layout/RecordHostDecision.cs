/*
 * Maps each record type to where its record is shown: under the row for passwords, credit cards
 * and documents, in a side panel for discount cards and TOTP, and throws for any other value.
 */
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.ItemDataLib.Layout;

// Компактная правая панель не может одновременно показывать список целиком.
public static class RecordHostDecision
{
    public static RecordHostKind Resolve(RecordType type)
    {
        return type switch
        {
            RecordType.Password or RecordType.CreditCard or RecordType.Document =>
                RecordHostKind.UnderRow,
            RecordType.DiscountCard or RecordType.Totp => RecordHostKind.SidePanel,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип записи.")
        };
    }
}
