// Stands in for CommunityToolkit.Maui.Views.AvatarView from the CommunityToolkit.Maui package, which
// no registry here serves: a rounded border showing the image, or the text while there is no image.
using Microsoft.Maui.Controls.Shapes;

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// Property-changed callbacks copy each value onto the inner label and image, or onto StrokeShape
/// and StrokeThickness. MAUI raises no such callback for a default value, so the constructor
/// applies CornerRadius and BorderWidth itself.
/// </summary>
public class AvatarView : Border
{
    public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(
        nameof(ImageSource), typeof(ImageSource), typeof(AvatarView),
        propertyChanged: (b, _, n) => ((AvatarView)b).OnImageSourceChanged((ImageSource?)n));

    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text), typeof(string), typeof(AvatarView),
        propertyChanged: (b, _, n) => ((AvatarView)b)._label.Text = (string?)n);

    public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(
        nameof(CornerRadius), typeof(CornerRadius), typeof(AvatarView), default(CornerRadius),
        propertyChanged: (b, _, n) => ((AvatarView)b).StrokeShape = new RoundRectangle { CornerRadius = (CornerRadius)n });

    public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(
        nameof(BorderWidth), typeof(double), typeof(AvatarView), 1.0,
        propertyChanged: (b, _, n) => ((AvatarView)b).StrokeThickness = (double)n);

    private readonly Label _label = new() { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
    private readonly Image _image = new() { Aspect = Aspect.AspectFill, IsVisible = false };

    public AvatarView()
    {
        StrokeShape = new RoundRectangle { CornerRadius = CornerRadius };
        StrokeThickness = BorderWidth;
        var grid = new Grid();
        grid.Children.Add(_label);
        grid.Children.Add(_image);
        Content = grid;
    }

    public ImageSource? ImageSource
    {
        get => (ImageSource?)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public double BorderWidth
    {
        get => (double)GetValue(BorderWidthProperty);
        set => SetValue(BorderWidthProperty, value);
    }

    private void OnImageSourceChanged(ImageSource? source)
    {
        _image.Source = source;
        _image.IsVisible = source is not null;
        _label.IsVisible = source is null;
    }
}
