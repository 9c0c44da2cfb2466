/*
 * Declares an attached boolean property, IsFlat, that can be set on any BindableObject through
 * SetIsFlat and read back through GetIsFlat. A view that was never given a value reads as false.
 */
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Присоединённое свойство, помечающее поле ввода как плоское (без рамки).
/// </summary>
public static class FlatEntry
{
    public static readonly BindableProperty IsFlatProperty = BindableProperty.CreateAttached(
        propertyName: "IsFlat",
        returnType: typeof(bool),
        declaringType: typeof(FlatEntry),
        defaultValue: false);

    public static bool GetIsFlat(BindableObject view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The unboxing cast matches bool, the return type the property was registered with.
        return (bool)view.GetValue(IsFlatProperty);
    }

    public static void SetIsFlat(BindableObject view, bool value)
    {
        ArgumentNullException.ThrowIfNull(view);
        view.SetValue(IsFlatProperty, value);
    }
}
