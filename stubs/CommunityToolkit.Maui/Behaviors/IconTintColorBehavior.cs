// Stands in for CommunityToolkit.Maui.Behaviors.IconTintColorBehavior from the CommunityToolkit.Maui
// package, which no registry here serves. It holds the tint for the image it is attached to;
// painting the tinted pixels is the platform renderer's part, which this machine has no screen for.
namespace CommunityToolkit.Maui.Behaviors;

public class IconTintColorBehavior : BaseBehavior<View>
{
    public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
        nameof(TintColor), typeof(Color), typeof(IconTintColorBehavior));

    public Color? TintColor
    {
        get => (Color?)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }
}
