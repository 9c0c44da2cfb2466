/*
 * Maps a bound Category to its action menu from ItemActionSetDecision.ResolveCategoryMenu, passing
 * whether SectionRules treats the category's GUID and Flag as a standard section.
 */
using System;
using System.Globalization;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.Controls;

namespace jalsaTix.Converters;

/// <summary>
/// Меню действий раздела через <see cref="ItemActionSetDecision.ResolveCategoryMenu"/>
/// с учётом того, является ли раздел стандартным.
/// </summary>
public class CategoryMenuActionsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any non-Category value, including null, gets the menu for a non-standard section rather
        // than an empty result.
        return value is Category category
            ? ItemActionSetDecision.ResolveCategoryMenu(SectionRules.IsStandard(category.GUID, category.Flag))
            : ItemActionSetDecision.ResolveCategoryMenu(false);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
