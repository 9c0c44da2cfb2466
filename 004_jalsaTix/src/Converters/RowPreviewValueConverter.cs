/*
 * Produces one display property of a list row. It uses the item in values[0], unless
 * RowPreviewDecision.IsPreviewOf accepts the GUIDs of that item and the one in values[1], in which
 * case it uses the second item.
 */
using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Converters;

public class RowPreviewValueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or non-BaseItem values become null, so the row falls back to its own item.
        var plainItem = values.Length > 0 ? values[0] as BaseItem : null;
        var pendingChange = values.Length > 1 ? values[1] as BaseItem : null;

        var source = plainItem != null && pendingChange != null
            && RowPreviewDecision.IsPreviewOf(plainItem.GUID, pendingChange.GUID)
            ? pendingChange
            : plainItem;

        // The parameter selects the field: "Description", "HasDescription" (true unless blank),
        // "Color" built from ColorRGB, and otherwise Text. With no source item, text fields are
        // empty, HasDescription is false and the colour is transparent.
        return (parameter as string) switch
        {
            "Description" => source?.Description ?? string.Empty,
            "HasDescription" => !string.IsNullOrWhiteSpace(source?.Description),
            "Color" => source != null ? Color.FromUint(source.ColorRGB) : Colors.Transparent,
            _ => source?.Text ?? string.Empty
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
