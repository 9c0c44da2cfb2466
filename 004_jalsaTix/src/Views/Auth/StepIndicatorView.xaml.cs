/*
 * Shows progress through a multi-step flow as a row of small rounded pills plus a label such as a
 * step count with a caption. Any change to Step, Total or Text clears and rebuilds every pill and
 * reformats the label. UiId only sets the label's automation id.
 */
namespace jalsaTix.Views.Auth;

public partial class StepIndicatorView : Grid
{
    /// <summary>
    /// Step is 1-based, matching the pill index that starts at 1.
    /// </summary>
    public static readonly BindableProperty StepProperty =
        BindableProperty.Create(nameof(Step), typeof(int), typeof(StepIndicatorView), 1, propertyChanged: OnChanged);

    public static readonly BindableProperty TotalProperty =
        BindableProperty.Create(nameof(Total), typeof(int), typeof(StepIndicatorView), 2, propertyChanged: OnChanged);

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(StepIndicatorView), string.Empty, propertyChanged: OnChanged);

    /// <summary>
    /// Changing UiId never triggers a rebuild.
    /// </summary>
    public static readonly BindableProperty UiIdProperty =
        BindableProperty.Create(nameof(UiId), typeof(string), typeof(StepIndicatorView), default(string), propertyChanged: OnUiIdChanged);

    private const double CurrentPillWidth = 24;
    private const double OtherPillWidth = 8;
    private const double PillHeight = 8;

    public StepIndicatorView()
    {
        InitializeComponent();
        // Runs after InitializeComponent because Rebuild uses the XAML-created PillsHost and
        // StepLabel, and it draws the default state (step 1 of 2).
        Rebuild();
    }

    public int Step
    {
        get => (int)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public int Total
    {
        get => (int)GetValue(TotalProperty);
        set => SetValue(TotalProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string UiId
    {
        get => (string)GetValue(UiIdProperty);
        set => SetValue(UiIdProperty, value);
    }

    private static void OnChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((StepIndicatorView)bindable).Rebuild();
    }

    private static void OnUiIdChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (StepIndicatorView)bindable;
        // Only the first non-null id is applied, so later UiId changes leave the label unchanged.
        if (newValue is string uiId && view.StepLabel.AutomationId is null)
        {
            view.StepLabel.AutomationId = uiId;
        }
    }

    private void Rebuild()
    {
        // Clearing first keeps pills from piling up across repeated changes.
        PillsHost.Children.Clear();

        // A Total of zero or less produces no pills.
        for (var i = 1; i <= Total; i++)
        {
            PillsHost.Children.Add(CreatePill(i));
        }

        // Format arguments are {0} Step, {1} Total, {2} Text.
        StepLabel.Text = string.Format(jalsaTix.Resources.AppResource.AuthStepFormat, Step, Total, Text);
    }

    private Border CreatePill(int index)
    {
        // With Step 2 and Total 3, pill 1 is narrow and highlighted, pill 2 is wide and
        // highlighted, and pill 3 is narrow and dimmed.
        var isCurrent = index == Step;
        var border = new Border
        {
            HeightRequest = PillHeight,
            WidthRequest = isCurrent ? CurrentPillWidth : OtherPillWidth,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 }
        };
        // Vary background based on whether this pill is at or before the current step.
        border.SetDynamicResource(
            BackgroundColorProperty,
            index <= Step ? "FocusStrokeDark" : "OverlayWhite18");

        return border;
    }
}
