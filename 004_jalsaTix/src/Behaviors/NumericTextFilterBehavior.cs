/*
 * Restricts an Entry's text on WinUI to digits plus the literal characters of any MaskedBehavior
 * attached to the same Entry. The behavior subscribes to TextChanged when attached and
 * unsubscribes when detached. Each change is filtered, and if any characters were dropped, the
 * result is written back to Entry.Text under a reentrancy flag. FilterDigits runs the same filter
 * with no mask, so it keeps digits only.
 */
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace jalsaTix.Behaviors;

public partial class NumericTextFilterBehavior : Behavior<Entry>
{
    /// <summary>
    /// Set while the behavior writes Entry.Text itself, so the TextChanged raised by that write
    /// returns early instead of filtering again.
    /// </summary>
    private bool _isUpdating;

    protected override void OnAttachedTo(Entry bindable)
    {
        base.OnAttachedTo(bindable);
        bindable.TextChanged += OnTextChanged;
    }

    protected override void OnDetachingFrom(Entry bindable)
    {
        bindable.TextChanged -= OnTextChanged;
        base.OnDetachingFrom(bindable);
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Фильтрация выполняется только на WinUI.
        if (_isUpdating || DeviceInfo.Platform != DevicePlatform.WinUI || sender is not Entry entry)
        {
            return;
        }

        var newText = e.NewTextValue;
        if (string.IsNullOrEmpty(newText))
        {
            return;
        }

        // The mask is looked up on every change, so a MaskedBehavior added or removed later is
        // still honoured; with none, only digits survive.
        var masked = FindMaskedBehavior(entry);
        var filtered = FilterAllowedCharacters(newText, masked);
        // Text is written back only when filtering removed something. Example: mask "(XXX) XXX"
        // with unmasked character 'X' turns input "(12a" into "(12", because '(' is a literal of
        // the mask and 'a' is not.
        if (filtered != newText)
        {
            try
            {
                _isUpdating = true;
                entry.Text = filtered;
            }
            finally
            {
                _isUpdating = false;
            }
        }
    }

    /// <summary>
    /// Returns the first MaskedBehavior in the Entry's behavior list, or null when there is none.
    /// </summary>
    private static MaskedBehavior? FindMaskedBehavior(Entry entry)
    {
        var behaviors = entry.Behaviors;
        for (int i = 0; i < behaviors.Count; i++)
        {
            if (behaviors[i] is MaskedBehavior mb)
            {
                return mb;
            }
        }
        return null;
    }

    /// <summary>
    /// Digits always pass. Any other character passes only if it appears in the mask and is not the
    /// mask's unmasked placeholder. For mask "+X (XXX)" with 'X', the characters '+', ' ', '(' and
    /// ')' pass but 'X' does not.
    /// </summary>
    private static bool IsCharacterAllowed(char c, MaskedBehavior? maskedBehavior)
    {
        if (char.IsDigit(c))
        {
            return true;
        }

        if (maskedBehavior != null && !string.IsNullOrEmpty(maskedBehavior.Mask))
        {
            var mask = maskedBehavior.Mask;
            var unmask = maskedBehavior.UnmaskedCharacter;
            for (int i = 0; i < mask.Length; i++)
            {
                var mc = mask[i];
                if (mc != unmask && mc == c)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Null or empty input returns an empty string; otherwise characters keep their order.
    /// </summary>
    private static string FilterAllowedCharacters(string? text, MaskedBehavior? maskedBehavior)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (IsCharacterAllowed(c, maskedBehavior))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Возвращает строку, состоящую только из цифр (удаляет пробелы, скобки, дефисы и др.).
    /// </summary>
    internal static string FilterDigits(string? text) =>
        FilterAllowedCharacters(text, null);
}
