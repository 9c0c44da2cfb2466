/*
 * Maps a bound Category to its row buttons through
 * ItemActionSetDecision.ResolveCategoryRowButtons, keyed on whether SectionRules considers it
 * standard.
 */
using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

public class CategoryRowButtonsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unlike the category menu converter, a non-Category value gets no buttons at all.
        return value is Category category
            ? ItemActionSetDecision.ResolveCategoryRowButtons(SectionRules.IsStandard(category.GUID, category.Flag))
            : Array.Empty<ItemActionDescriptor>();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
