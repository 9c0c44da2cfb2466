// Stands in for CommunityToolkit.Maui.Behaviors.MaskedBehavior from the CommunityToolkit.Maui
// package, which no registry here serves: keeps the input view's text in the shape of Mask, where
// UnmaskedCharacter marks a place for a typed character and every other mask character is a literal.
using System.Text;

namespace CommunityToolkit.Maui.Behaviors;

public class MaskedBehavior : BaseBehavior<InputView>
{
    public static readonly BindableProperty MaskProperty = BindableProperty.Create(
        nameof(Mask), typeof(string), typeof(MaskedBehavior),
        propertyChanged: (b, _, _) => ((MaskedBehavior)b).ApplyMask());

    public static readonly BindableProperty UnmaskedCharacterProperty = BindableProperty.Create(
        nameof(UnmaskedCharacter), typeof(char), typeof(MaskedBehavior), 'X',
        propertyChanged: (b, _, _) => ((MaskedBehavior)b).ApplyMask());

    public string? Mask
    {
        get => (string?)GetValue(MaskProperty);
        set => SetValue(MaskProperty, value);
    }

    public char UnmaskedCharacter
    {
        get => (char)GetValue(UnmaskedCharacterProperty);
        set => SetValue(UnmaskedCharacterProperty, value);
    }

    protected override void OnAttachedTo(InputView bindable)
    {
        base.OnAttachedTo(bindable);
        bindable.TextChanged += OnTextChanged;
        ApplyMask();
    }

    protected override void OnDetachingFrom(InputView bindable)
    {
        bindable.TextChanged -= OnTextChanged;
        base.OnDetachingFrom(bindable);
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e) => ApplyMask();

    private void ApplyMask()
    {
        if (View is not { } view || string.IsNullOrEmpty(Mask) || string.IsNullOrEmpty(view.Text))
            return;

        var masked = Format(view.Text, Mask, UnmaskedCharacter);
        // Setting the text raises TextChanged again; the second pass finds it already masked.
        if (masked != view.Text)
            view.Text = masked;
    }

    /// <summary>
    /// Strips the mask's literals from the text, then lays the rest into the mask's places; a literal
    /// is written only when a typed character follows it, and characters past the mask are dropped.
    /// "12345" with "XX/XX" gives "12/34".
    /// </summary>
    internal static string Format(string text, string mask, char placeholder)
    {
        var literals = mask.Where(c => c != placeholder).ToHashSet();
        var typed = text.Where(c => !literals.Contains(c)).ToArray();

        var result = new StringBuilder(mask.Length);
        var next = 0;
        foreach (var m in mask)
        {
            if (next == typed.Length)
                break;
            result.Append(m == placeholder ? typed[next++] : m);
        }
        return result.ToString();
    }
}
