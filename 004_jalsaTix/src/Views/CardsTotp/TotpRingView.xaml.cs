using jalsaTix.Resources;
using Microsoft.Maui.Controls.Shapes;
using System.Globalization;

namespace jalsaTix.Views.CardsTotp;

/// <summary>
/// Ring around the TOTP code. A faint full circle is the track; an accented arc laid over
/// it, starting at 12 o'clock, has a length that follows Fraction. A remaining-seconds
/// readout sits inside (suppressible via ShowNumber). While IsWarning is set, the accented
/// arc is swapped for an arc of the same length in the danger colour. The arcs are rotated
/// by -90 degrees so they start at the top. The StrokeDashArray is set in C#, and the full
/// track carries no dash pattern.
/// </summary>
public partial class TotpRingView : ContentView
{
    private const double NormalThickness = 3;
    private const double LargeThickness = 4;
    private const double LargeDiameterThreshold = 36;

    public static readonly BindableProperty FractionProperty = BindableProperty.Create(
        nameof(Fraction), typeof(double), typeof(TotpRingView), 1.0, BindingMode.TwoWay, propertyChanged: OnProgressChanged);

    public double Fraction
    {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public static readonly BindableProperty SecondsProperty = BindableProperty.Create(
        nameof(Seconds), typeof(int), typeof(TotpRingView), 0, BindingMode.TwoWay, propertyChanged: OnProgressChanged);

    public int Seconds
    {
        get => (int)GetValue(SecondsProperty);
        set => SetValue(SecondsProperty, value);
    }

    public static readonly BindableProperty IsWarningProperty = BindableProperty.Create(
        nameof(IsWarning), typeof(bool), typeof(TotpRingView), false, BindingMode.TwoWay, propertyChanged: OnProgressChanged);

    public bool IsWarning
    {
        get => (bool)GetValue(IsWarningProperty);
        set => SetValue(IsWarningProperty, value);
    }

    public static readonly BindableProperty DiameterProperty = BindableProperty.Create(
        nameof(Diameter), typeof(double), typeof(TotpRingView), 28.0, BindingMode.TwoWay, propertyChanged: OnDiameterChanged);

    public double Diameter
    {
        get => (double)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    public static readonly BindableProperty ShowNumberProperty = BindableProperty.Create(
        nameof(ShowNumber), typeof(bool), typeof(TotpRingView), true, BindingMode.TwoWay, propertyChanged: OnProgressChanged);

    public bool ShowNumber
    {
        get => (bool)GetValue(ShowNumberProperty);
        set => SetValue(ShowNumberProperty, value);
    }

    // Automation id of the ring's number label, resolved through UiIdExtension.
    private string _numberUiId;
    public string NumberUiId
    {
        get => _numberUiId;
        set
        {
            _numberUiId = value;
            // Assigning null clears the automation id without resolving it.
            NumberLabel.AutomationId = value == null ? null : UiIdExtension.Resolve(value);
        }
    }

    public TotpRingView()
    {
        InitializeComponent();

        // Diameter is applied first so the thickness is 3 or 4 before the dash pattern is
        // computed.
        ApplyDiameter();
        ApplyProgress();
    }

    private static void OnProgressChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((TotpRingView)bindable).ApplyProgress();
    }

    private static void OnDiameterChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((TotpRingView)bindable).ApplyDiameter();
    }

    private void ApplyDiameter()
    {
        double diameter = Diameter;
        // Rings at least 36 wide get a thicker stroke and, further down, a larger font; 36 itself
        // counts as large.
        double thickness = diameter >= LargeDiameterThreshold ? LargeThickness : NormalThickness;

        RingRoot.WidthRequest = diameter;
        RingRoot.HeightRequest = diameter;

        foreach (var ellipse in new[] { TrackEllipse, ProgressEllipse, WarningEllipse })
        {
            ellipse.StrokeThickness = thickness;
            ellipse.WidthRequest = diameter;
            ellipse.HeightRequest = diameter;
        }

        NumberLabel.FontSize = diameter >= LargeDiameterThreshold ? 13 : 10;

        // The arc length in user units depends on the stroke thickness, so refresh the dash
        // pattern whenever the ring grows or shrinks.
        ApplyProgress();
    }

    private void ApplyProgress()
    {
        double diameter = Diameter;
        // Thickness is read back from the ellipse, so ApplyDiameter must have set it before this
        // runs.
        double thickness = ProgressEllipse.StrokeThickness;

        // Out-of-range fractions are held to 0..1, so an arc never draws negative or wraps past a
        // full ring.
        double fraction = Math.Clamp(Fraction, 0, 1);
        // The stroke is centred on the ellipse edge, so its centreline diameter is the diameter
        // minus one thickness, floored at 1 so a tiny ring never gets a zero or negative length.
        // Dividing by the thickness puts the result in stroke-thickness units; for example, a 28
        // wide ring with thickness 3 gives π × 25 / 3 ≈ 26.18, so a fraction of 0.5 draws a dash
        // of about 13.09.
        double circumference = Math.PI * Math.Max(diameter - thickness, 1) / thickness;

        // Dash lengths are measured in stroke thicknesses. A full ring gets one unit more
        // than the circumference so the arc closes completely.
        double arcLength = fraction >= 1 ? circumference + 1 : fraction * circumference;
        // The gap is one unit longer than the circumference, so the next dash cannot start within
        // one lap and only a single arc shows.
        double period = circumference + 1;

        var dashes = new DoubleCollection { arcLength, period };
        ProgressEllipse.StrokeDashArray = dashes;

        // The warning arc is the same dash, drawn in the danger colour.
        WarningEllipse.StrokeDashArray = new DoubleCollection { arcLength, period };

        // Exactly one of the two arcs is visible at any time, so they never overlap.
        WarningEllipse.IsVisible = IsWarning;
        ProgressEllipse.IsVisible = !IsWarning;

        NumberLabel.IsVisible = ShowNumber;
        // The same seconds value feeds both the inside number and the tooltip, and the tooltip is
        // still set when ShowNumber hides the number.
        NumberLabel.Text = Seconds.ToString(CultureInfo.CurrentCulture);
        ToolTipProperties.SetText(this, string.Format(CultureInfo.CurrentCulture,
            AppResource.TotpSecondsLeft, Seconds));
    }
}
