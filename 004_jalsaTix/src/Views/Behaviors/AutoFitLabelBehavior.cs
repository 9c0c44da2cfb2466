/*
 * Shrinks a label's font one point at a time until its measured text width fits the label. The fit
 * keeps to the width minus the horizontal margin and never goes below MinimumFontSize. The
 * starting size is taken when the behavior attaches and taken again on Text or FontAttributes
 * changes, capped at MaximumFontSize. A size change or either of those property changes reruns the
 * fit.
 */
using System.ComponentModel;

namespace jalsaTix.Views.Behaviors;

public sealed class AutoFitLabelBehavior : Behavior<Label>
{
    public static readonly BindableProperty MinimumFontSizeProperty = BindableProperty.Create(
        nameof(MinimumFontSize),
        typeof(double),
        typeof(AutoFitLabelBehavior),
        defaultValue: 18d);

    public static readonly BindableProperty MaximumFontSizeProperty = BindableProperty.Create(
        nameof(MaximumFontSize),
        typeof(double),
        typeof(AutoFitLabelBehavior),
        defaultValue: 32d);

    private Label? _label;
    private double _initialFontSize;

    public double MinimumFontSize
    {
        get => (double)GetValue(MinimumFontSizeProperty);
        set => SetValue(MinimumFontSizeProperty, value);
    }

    public double MaximumFontSize
    {
        get => (double)GetValue(MaximumFontSizeProperty);
        set => SetValue(MaximumFontSizeProperty, value);
    }

    protected override void OnAttachedTo(Label bindable)
    {
        base.OnAttachedTo(bindable);

        _label = bindable;
        // A label with no positive font size yet starts from MaximumFontSize instead.
        _initialFontSize = bindable.FontSize > 0 ? bindable.FontSize : MaximumFontSize;

        bindable.SizeChanged += OnSizeChanged;
        bindable.PropertyChanged += OnLabelPropertyChanged;
    }

    protected override void OnDetachingFrom(Label bindable)
    {
        base.OnDetachingFrom(bindable);

        bindable.SizeChanged -= OnSizeChanged;
        bindable.PropertyChanged -= OnLabelPropertyChanged;
        _label = null;
    }

    private void OnLabelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Label.Text) or nameof(Label.FontAttributes))
        {
            // This takes the label's current size, which may already be a shrunk one from an
            // earlier fit.
            _initialFontSize = _label?.FontSize ?? MaximumFontSize;
            UpdateFontSize();
        }
    }

    private void OnSizeChanged(object? sender, EventArgs e)
    {
        UpdateFontSize();
    }

    private void UpdateFontSize()
    {
        // Before first layout the width is not positive, so fitting waits for a later SizeChanged.
        if (_label is null || _label.Width <= 0)
        {
            return;
        }

        double availableWidth = Math.Max(0, _label.Width - _label.Margin.HorizontalThickness);
        double fontSize = Math.Min(_initialFontSize, MaximumFontSize);

        // Setting the starting size before measuring lets the text grow back after the label gets
        // wider.
        _label.FontSize = fontSize;

        while (fontSize > MinimumFontSize)
        {
            if (_label.Measure(double.PositiveInfinity, double.PositiveInfinity).Width <= availableWidth)
            {
                break;
            }

            // For example, with a start of 32 and a minimum of 18, the loop tries 32, 31, 30 and
            // so on. It stops at the first size that fits, or at 18 even if the text is still too
            // wide.
            fontSize = Math.Max(fontSize - 1, MinimumFontSize);
            _label.FontSize = fontSize;
        }
    }
}
