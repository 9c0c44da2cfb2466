using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Меню ⋮ на карточке через <see cref="ItemActionSetDecision.ResolveSharedMenu"/>:
/// вид берётся из типа value (CreditCard — карта, иначе — запись).
/// </summary>
public class ItemMenuActionsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Every value that is not a CreditCard gets the item menu, including null.
        var kind = value is CreditCard ? ItemKind.CreditCard : ItemKind.Password;
        return ItemActionSetDecision.ResolveSharedMenu(kind);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
