/*
 * Declares an attached bindable property, Kind, that any BindableObject can carry. GetKind and
 * SetKind read and write it on a given view. A view that was never given a value reports
 * AutofillHintKind.None.
 */
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Присоединённое свойство, помечающее вид поля ввода для автозаполнения.
/// </summary>
public static class AutofillHint
{
    public static readonly BindableProperty KindProperty = BindableProperty.CreateAttached(
        propertyName: "Kind",
        returnType: typeof(AutofillHintKind),
        declaringType: typeof(AutofillHint),
        defaultValue: AutofillHintKind.None);

    public static AutofillHintKind GetKind(BindableObject view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The unboxing cast matches AutofillHintKind, the return type the property was registered
        // with.
        return (AutofillHintKind)view.GetValue(KindProperty);
    }

    public static void SetKind(BindableObject view, AutofillHintKind value)
    {
        ArgumentNullException.ThrowIfNull(view);
        view.SetValue(KindProperty, value);
    }
}
