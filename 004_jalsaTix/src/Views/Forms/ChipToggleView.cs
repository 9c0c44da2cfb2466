/*
 * A tappable chip that shows a label in a rounded border, filled with the theme accent when on and
 * outlined when off. Each bindable property except Command and CommandParameter redraws the whole
 * view through UpdateVisual when it changes. A tap only asks the bound command to run. The look
 * changes once the owner sets IsOn, so the chip shows the state the command produced rather than a
 * guess. The screen-reader name joins AccessibleName with the localized on/off word.
 */
using System.Windows.Input;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using Microsoft.Maui.Controls.Shapes;

namespace jalsaTix.Views.Forms;

/// <summary>
/// On/off chip of the password generator (one per character set). A tap runs Command with
/// CommandParameter; the chip does not flip itself: the owner sets IsOn from the form state.
/// </summary>
public class ChipToggleView : ContentView
{
    /// <summary>
    /// Only the visible label; the automation name is built from AccessibleName, not from this
    /// text.
    /// </summary>
    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(ChipToggleView), string.Empty,
            propertyChanged: OnVisualPropertyChanged);

    public static readonly BindableProperty AccessibleNameProperty =
        BindableProperty.Create(nameof(AccessibleName), typeof(string), typeof(ChipToggleView), string.Empty,
            propertyChanged: OnVisualPropertyChanged);

    public static readonly BindableProperty IsOnProperty =
        BindableProperty.Create(nameof(IsOn), typeof(bool), typeof(ChipToggleView), false,
            propertyChanged: OnVisualPropertyChanged);

    public static readonly BindableProperty ChipHeightProperty =
        BindableProperty.Create(nameof(ChipHeight), typeof(double), typeof(ChipToggleView), 32d,
            propertyChanged: OnVisualPropertyChanged);

    /// <summary>
    /// Becomes the view's minimum width and height, so it sizes the tap target apart from the drawn
    /// chip. With HitAreaSize 44 and ChipHeight 32, the tap area is at least 44 by 44 while the
    /// border stays 32 tall, centred vertically.
    /// </summary>
    public static readonly BindableProperty HitAreaSizeProperty =
        BindableProperty.Create(nameof(HitAreaSize), typeof(double), typeof(ChipToggleView), 32d,
            propertyChanged: OnVisualPropertyChanged);

    /// <summary>
    /// Command and CommandParameter have no change callback because they are read only when a tap
    /// arrives.
    /// </summary>
    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ChipToggleView));

    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ChipToggleView));

    private readonly Border _chip;
    private readonly Label _label;

    public ChipToggleView()
    {
        _label = new Label
        {
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        _chip = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Padding = new Thickness(12, 0),
            VerticalOptions = LayoutOptions.Center,
            Content = _label
        };

        // The tap is taken by the whole view, so the hit area may be larger than the chip drawn.
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTapped;
        GestureRecognizers.Add(tap);

        Content = _chip;
        // Applies the default values once, since property-changed callbacks run only when a value
        // changes.
        UpdateVisual();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string AccessibleName
    {
        get => (string)GetValue(AccessibleNameProperty);
        set => SetValue(AccessibleNameProperty, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public double ChipHeight
    {
        get => (double)GetValue(ChipHeightProperty);
        set => SetValue(ChipHeightProperty, value);
    }

    public double HitAreaSize
    {
        get => (double)GetValue(HitAreaSizeProperty);
        set => SetValue(HitAreaSizeProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    private void OnTapped(object? sender, TappedEventArgs e)
    {
        // A null Command compares as not true, so nothing runs. A command whose CanExecute is
        // false ignores the tap.
        if (Command?.CanExecute(CommandParameter) == true)
            Command.Execute(CommandParameter);
    }

    /// <summary>
    /// Shared by all visual properties: any change rebuilds the label, sizes, colours and name
    /// together, not only the changed part.
    /// </summary>
    private static void OnVisualPropertyChanged(BindableObject bindable, object oldValue, object newValue) =>
        ((ChipToggleView)bindable).UpdateVisual();

    private void UpdateVisual()
    {
        _label.Text = Text;
        _chip.HeightRequest = ChipHeight;
        MinimumHeightRequest = HitAreaSize;
        MinimumWidthRequest = HitAreaSize;

        // An "on" chip is filled with the accent colour; an "off" chip shows only its outline.
        var accent = FindColor("Primary", Colors.SteelBlue);
        _chip.BackgroundColor = IsOn ? accent : Colors.Transparent;
        _chip.Stroke = IsOn ? accent : FindColor("Gray400", Colors.Gray);
        _label.TextColor = IsOn ? Colors.White : FindColor("TextColor", Colors.Black);

        // The name is AccessibleName, then a comma, then the localized on or off word, so a screen
        // reader hears the state as well as the label.
        AutomationNameHelper.SetName(this,
            $"{AccessibleName}, {(IsOn ? AppResource.StateOn : AppResource.StateOff)}");
    }

    /// <summary>
    /// Looks the key up in the application resources each time UpdateVisual runs. With no
    /// application, a missing key or a non-colour value, it returns the fallback; for example, with
    /// no "Primary" resource the accent is SteelBlue.
    /// </summary>
    private static Color FindColor(string key, Color fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color
            ? color
            : fallback;
}
