namespace jalsaTix.Windows;

/// <summary>
/// Пише текст в системния clipboard със защитна конфигурация:
/// - <see cref="global::Windows.ApplicationModel.DataTransfer.ClipboardContentOptions.IsAllowedInHistory"/> = false
///   — Windows 10/11 Clipboard History (Win+V) няма да го съхрани.
/// - <see cref="global::Windows.ApplicationModel.DataTransfer.ClipboardContentOptions.IsRoamable"/> = false
///   — няма roaming през Windows Cloud Clipboard към останалите устройства.
/// </summary>
public static class WindowsClipboardWriter
{
    /// <summary>
    /// Записва текст в системния clipboard с изключени история и roaming.
    /// </summary>
    /// <param name="value">Текстът, който да се запише.</param>
    public static void SetSecret(string value)
    {
        // Пакетът се маркира за операция Copy.
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage
        {
            // Marks the package as a copy rather than a move for paste targets.
            RequestedOperation =
                global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy,
        };
        package.SetText(value);

        // Both flags off: Win+V history does not keep the secret and cloud clipboard does not sync
        // it to other devices.
        var options = new global::Windows.ApplicationModel.DataTransfer.ClipboardContentOptions
        {
            IsAllowedInHistory = false,
            IsRoamable = false,
        };

        // Replaces the whole current clipboard content with this package.
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContentWithOptions(
            package,
            options);
    }

    /// <summary>
    /// Чете текста от Windows clipboard-а. Връща null при липса на текст
    /// или при невъзможност за достъп до clipboard-а.
    /// </summary>
    public static async Task<string?> TryGetTextAsync()
    {
        try
        {
            var content = global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            // An empty clipboard gives null, the same result as a non-text one.
            if (content == null) return null;

            // Clipboard-ът може да съдържа и други формати (изображение,
            // HTML и т.н.) — четем само ако има текст.
            if (content.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                // Any failure while reading, including this await, lands in the catch and yields
                // null.
                return await content.GetTextAsync();
            }
            return null;
        }
        catch
        {
            // Clipboard-ът може временно да е зает от друг процес —
            // тогава null е валиден отговор.
            return null;
        }
    }

    /// <summary>
    /// Изчиства clipboard-а безусловно (Clipboard.Clear()). Безопасно
    /// при липса на данни.
    /// </summary>
    public static void Clear()
    {
        try
        {
            // Failures are ignored, so a clear that is rejected leaves the previous content in
            // place.
            global::Windows.ApplicationModel.DataTransfer.Clipboard.Clear();
        }
        catch
        {
            // Clipboard-ът може временно да е зает от друг процес.
        }
    }
}
