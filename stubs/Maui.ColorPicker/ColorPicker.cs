// Stands in for Maui.ColorPicker.ColorPicker of the Maui.ColorPicker package, which no registry here
// serves: a spectrum (hue along ColorFlowDirection, white at one edge and black at the other across
// it); a tap on it picks the colour under the pointer.
namespace Maui.ColorPicker;

public enum ColorFlowDirection
{
    Horizontal,
    Vertical
}

public class PickedColorChangedEventArgs : EventArgs
{
    public PickedColorChangedEventArgs(Color? oldPickedColorValue, Color newPickedColorValue)
    {
        OldPickedColorValue = oldPickedColorValue;
        NewPickedColorValue = newPickedColorValue;
    }

    public Color? OldPickedColorValue { get; }
    public Color NewPickedColorValue { get; }
}

public class ColorPicker : GraphicsView
{
    public static readonly BindableProperty PickedColorProperty = BindableProperty.Create(
        nameof(PickedColor), typeof(Color), typeof(ColorPicker), Colors.Black,
        propertyChanged: (b, o, n) => ((ColorPicker)b).PickedColorChanged?.Invoke(b, new PickedColorChangedEventArgs((Color?)o, (Color)n)));

    public static readonly BindableProperty ColorFlowDirectionProperty = BindableProperty.Create(
        nameof(ColorFlowDirection), typeof(ColorFlowDirection), typeof(ColorPicker), ColorFlowDirection.Horizontal,
        propertyChanged: (b, _, _) => ((ColorPicker)b).Invalidate());

    public ColorPicker()
    {
        Drawable = new SpectrumDrawable(this);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, e) =>
        {
            if (e.GetPosition(this) is Point p)
                PickedColor = ColorAt(p);
        };
        GestureRecognizers.Add(tap);
    }

    public event EventHandler<PickedColorChangedEventArgs>? PickedColorChanged;

    public Color PickedColor
    {
        get => (Color)GetValue(PickedColorProperty);
        set => SetValue(PickedColorProperty, value);
    }

    public ColorFlowDirection ColorFlowDirection
    {
        get => (ColorFlowDirection)GetValue(ColorFlowDirectionProperty);
        set => SetValue(ColorFlowDirectionProperty, value);
    }

    /// <summary>The colour at a point of the spectrum: hue along the flow, lightness across it.</summary>
    internal Color ColorAt(Point p)
    {
        if (Width <= 0 || Height <= 0)
            return PickedColor;

        var x = Math.Clamp(p.X / Width, 0, 1);
        var y = Math.Clamp(p.Y / Height, 0, 1);
        var (hue, across) = ColorFlowDirection == ColorFlowDirection.Horizontal ? (x, y) : (y, x);
        // Hue 1 is hue 0 again (red); the top/left edge is white, the far edge black.
        return Color.FromHsla(hue % 1, 1, 1 - across);
    }

    private sealed class SpectrumDrawable : IDrawable
    {
        private readonly ColorPicker _picker;

        public SpectrumDrawable(ColorPicker picker) => _picker = picker;

        public void Draw(ICanvas canvas, RectF rect)
        {
            var horizontal = _picker.ColorFlowDirection == ColorFlowDirection.Horizontal;
            var hues = new PaintGradientStop[7];
            for (var i = 0; i < hues.Length; i++)
                hues[i] = new PaintGradientStop(i / 6f, Color.FromHsla(i / 6.0 % 1, 1, 0.5));
            canvas.SetFillPaint(new LinearGradientPaint(hues, new Point(0, 0), horizontal ? new Point(1, 0) : new Point(0, 1)), rect);
            canvas.FillRectangle(rect);

            var shade = new PaintGradientStop[]
            {
                new(0, Colors.White),
                new(0.5f, Colors.Transparent),
                new(1, Colors.Black)
            };
            canvas.SetFillPaint(new LinearGradientPaint(shade, new Point(0, 0), horizontal ? new Point(0, 1) : new Point(1, 0)), rect);
            canvas.FillRectangle(rect);
        }
    }
}
