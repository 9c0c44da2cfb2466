/*
 * Registers an extra Entry handler mapping once per process. For entries whose FlatEntry attached
 * property is set, it removes the WinUI TextBox border and makes its background and border brushes
 * transparent in the normal, pointer-over, focused and disabled states. Calls to Register after
 * the first return at once.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace jalsaTix.Services.Auth;

public static class FlatEntryMapping
{
    private static readonly string[] FlatResourceKeys =
    [
        "TextControlBackground",
        "TextControlBackgroundPointerOver",
        "TextControlBackgroundFocused",
        "TextControlBackgroundDisabled",
        "TextControlBorderBrush",
        "TextControlBorderBrushPointerOver",
        "TextControlBorderBrushFocused",
        "TextControlBorderBrushDisabled"
    ];

    /// <summary>
    /// Guards against appending the same mapping to the shared Entry mapper more than once.
    /// </summary>
    private static bool s_isRegistered;

    public static void Register()
    {
        if (s_isRegistered)
            return;

        s_isRegistered = true;
        // The mapping runs for every Entry handler, so it returns early unless the view is flagged
        // as flat and backed by a TextBox.
        EntryHandler.Mapper.AppendToMapping("FlatEntry", (handler, view) =>
        {
            if (view is not BindableObject bindable || !FlatEntry.GetIsFlat(bindable))
                return;

            if (handler.PlatformView is not TextBox textBox)
                return;

            textBox.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);

            // Override only these keys locally; all other keys remain the app's normal theme values.
            var transparentBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // The same transparent brush instance is shared by all eight keys.
            foreach (string key in FlatResourceKeys)
                textBox.Resources[key] = transparentBrush;
        });
    }
}
