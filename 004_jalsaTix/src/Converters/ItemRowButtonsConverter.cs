/*
 * Chooses row buttons for a list entry from ItemActionSetDecision.ResolveRowButtons according to
 * the item's kind.
 */
using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

public class ItemRowButtonsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Вид берётся из типа value; для прочих значений кнопок нет.
        ItemKind? kind = value is CreditCard ? ItemKind.CreditCard
            : value is Item ? ItemKind.Password
            : null;

        // CreditCard is tested before Item, so a credit card gets card buttons even if it is also
        // an Item. Null and any other value get an empty array.
        return kind is { } k
            ? ItemActionSetDecision.ResolveRowButtons(k)
            : System.Array.Empty<ItemActionDescriptor>();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
