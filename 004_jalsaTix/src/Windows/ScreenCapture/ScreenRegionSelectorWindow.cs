using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices.WindowsRuntime;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Stretch = Microsoft.UI.Xaml.Media.Stretch;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace jalsaTix.Windows.ScreenCapture;

/// <summary>
/// Full-screen overlay over one monitor showing its frozen snapshot; the user drags a rectangle
/// (reported in DIP with the monitor's scale) or presses Escape to cancel.
/// </summary>
internal sealed class ScreenRegionSelectorWindow : Microsoft.UI.Xaml.Window
{
    private readonly Canvas m_canvas = new();
    private readonly Rectangle m_frame = new()
    {
        Stroke = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x3B, 0x82, 0xF6)),
        StrokeThickness = 2,
        Visibility = Visibility.Collapsed
    };
    private global::Windows.Foundation.Point? m_start;

    public ScreenRegionSelectorWindow(MonitorSnapshot snapshot)
    {
        Snapshot = snapshot;

        var image = new WriteableBitmap(snapshot.Width, snapshot.Height);
        using (var pixels = image.PixelBuffer.AsStream())
        {
            pixels.Write(snapshot.Bgra, 0, snapshot.Bgra.Length);
        }
        image.Invalidate();
        m_canvas.Background = new ImageBrush { ImageSource = image, Stretch = Stretch.Fill };
        m_canvas.Children.Add(m_frame);

        m_canvas.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), true);
        m_canvas.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnPointerMoved), true);
        m_canvas.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPointerReleased), true);
        m_canvas.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        Content = m_canvas;
    }

    public MonitorSnapshot Snapshot { get; }

    public event Action<ScreenRegionSelectorWindow>? CancelRequested;

    public event Action<ScreenRegionSelectorWindow, ScreenSelection>? RegionSelected;

    /// <summary>Covers the whole monitor, borderless, and takes the foreground.</summary>
    public void Show()
    {
        AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        AppWindow.MoveAndResize(Snapshot.Bounds);
        Activate();
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        m_start = e.GetCurrentPoint(m_canvas).Position;
        m_frame.Visibility = Visibility.Visible;
        UpdateFrame(m_start.Value);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (m_start is not null)
            UpdateFrame(e.GetCurrentPoint(m_canvas).Position);
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (m_start is not { } start)
            return;

        var end = e.GetCurrentPoint(m_canvas).Position;
        m_start = null;
        m_frame.Visibility = Visibility.Collapsed;
        var scale = m_canvas.XamlRoot?.RasterizationScale ?? 1.0;
        RegionSelected?.Invoke(this, new ScreenSelection(start.X, start.Y, end.X, end.Y, scale));
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.Escape)
            CancelRequested?.Invoke(this);
    }

    private void UpdateFrame(global::Windows.Foundation.Point current)
    {
        var start = m_start ?? current;
        Canvas.SetLeft(m_frame, Math.Min(start.X, current.X));
        Canvas.SetTop(m_frame, Math.Min(start.Y, current.Y));
        m_frame.Width = Math.Abs(current.X - start.X);
        m_frame.Height = Math.Abs(current.Y - start.Y);
    }
}
