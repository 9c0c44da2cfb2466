// Stands in for Microsoft.UI.Xaml.Controls (and .Primitives, .Input, .Media, .Media.Imaging,
// .Media.Animation, .Shapes): the WinUI controls, menus, flyouts, input arguments, brushes and
// shapes that jalsaTix reaches through a MAUI handler's PlatformView or draws in its own windows.
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using FlyoutBase = Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase;

namespace Microsoft.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
        public Thickness Padding { get; set; }

        public Thickness BorderThickness { get; set; }

        public bool IsEnabled { get; set; } = true;

        public bool UseSystemFocusVisuals { get; set; } = true;

        public Brush? FocusVisualPrimaryBrush { get; set; }
    }

    public class ContentControl : Control
    {
    }

    public class Button : ContentControl
    {
    }

    public class TextBox : Control
    {
    }

    public class ListViewBase : Control
    {
        public TransitionCollection? ItemContainerTransitions { get; set; } = new();
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel() => Children = new UIElementCollection(this);

        public UIElementCollection Children { get; }

        public Brush? Background { get; set; }
    }

    /// <summary>A panel that places each child at its attached Left/Top offset.</summary>
    public class Canvas : Panel
    {
        internal const string LeftKey = "Canvas.Left";
        internal const string TopKey = "Canvas.Top";

        public static void SetLeft(UIElement element, double length) => element.SetAttached(LeftKey, length);

        public static void SetTop(UIElement element, double length) => element.SetAttached(TopKey, length);
    }

    /// <summary>A panel's children; adding or removing one sets or clears its parent.</summary>
    public sealed class UIElementCollection : System.Collections.ObjectModel.Collection<UIElement>
    {
        private readonly UIElement _owner;

        internal UIElementCollection(UIElement owner) => _owner = owner;

        protected override void InsertItem(int index, UIElement item)
        {
            if (item.VisualParent != null)
                throw new InvalidOperationException("Element is already the child of another element.");
            item.VisualParent = _owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            this[index].VisualParent = null;
            item.VisualParent = _owner;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].VisualParent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                item.VisualParent = null;
            base.ClearItems();
        }
    }

    public class MenuFlyoutItemBase : Control
    {
    }

    public class MenuFlyoutItem : MenuFlyoutItemBase
    {
        public string Text { get; set; } = string.Empty;

        public string? KeyboardAcceleratorTextOverride { get; set; }

        public event RoutedEventHandler? Click;

        // The user chose the item (the host's stand-in for the menu's popup).
        internal void RaiseClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class MenuFlyoutSeparator : MenuFlyoutItemBase
    {
    }

    public class MenuFlyout : FlyoutBase
    {
        public IList<MenuFlyoutItemBase> Items { get; } = new List<MenuFlyoutItemBase>();
    }
}

namespace Microsoft.UI.Xaml.Controls.Primitives
{
    public abstract class FlyoutBase : DependencyObject
    {
        private const string AttachedFlyoutKey = "FlyoutBase.AttachedFlyout";

        public event EventHandler<object>? Closed;

        public bool IsOpen { get; private set; }

        public FrameworkElement? Target { get; private set; }

        public static FlyoutBase? GetAttachedFlyout(FrameworkElement element) => element.GetAttached(AttachedFlyoutKey) as FlyoutBase;

        public static void SetAttachedFlyout(FrameworkElement element, FlyoutBase? value) => element.SetAttached(AttachedFlyoutKey, value);

        public static void ShowAttachedFlyout(FrameworkElement flyoutOwner)
        {
            var flyout = GetAttachedFlyout(flyoutOwner)
                ?? throw new ArgumentException("The element has no attached flyout.", nameof(flyoutOwner));
            flyout.ShowAt(flyoutOwner);
        }

        /// <summary>
        /// In WinUI, ShowAt opens the flyout's popup. Here it only records Target and IsOpen, and
        /// only a MenuFlyout is passed on to the host, so any other flyout stays unseen while
        /// IsOpen reads true.
        /// </summary>
        public void ShowAt(FrameworkElement placementTarget)
        {
            Target = placementTarget;
            IsOpen = true;
            if (this is MenuFlyout menu)
                Microsoft.Maui.StandIn.HostAlerts.ShowMenu(menu);
        }

        /// <summary>
        /// This stub has no Closing event, so nothing can cancel a Hide the way a WinUI Closing
        /// handler can; Closed is raised at once.
        /// </summary>
        public void Hide()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            Target = null;
            Closed?.Invoke(this, this);
        }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public enum XYFocusKeyboardNavigationMode
    {
        Auto = 0,
        Enabled = 1,
        Disabled = 2,
    }

    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    public sealed class KeyRoutedEventArgs : RoutedEventArgs
    {
        internal KeyRoutedEventArgs(VirtualKey key) => Key = key;

        public VirtualKey Key { get; }

        public bool Handled { get; set; }
    }

    public sealed class PointerRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }

        /// <summary>The pointer's position in the window's content.</summary>
        internal global::Windows.Foundation.Point Position { get; set; }

        /// <summary>The pointer's position relative to the element (less its and its parents' Canvas offsets).</summary>
        public Microsoft.UI.Input.PointerPoint GetCurrentPoint(UIElement? relativeTo)
        {
            double x = Position.X, y = Position.Y;
            // Only Canvas.Left and Canvas.Top are subtracted, whereas WinUI also counts margins,
            // other panels' layout and transforms. Example: an element at Left 10 inside a canvas
            // at Left 5, with the pointer at x 100, gives x 85 here.
            for (var element = relativeTo; element != null; element = element.VisualParent)
            {
                x -= element.GetAttached(Controls.Canvas.LeftKey) as double? ?? 0;
                y -= element.GetAttached(Controls.Canvas.TopKey) as double? ?? 0;
            }
            return new Microsoft.UI.Input.PointerPoint(new global::Windows.Foundation.Point(x, y));
        }
    }

    public static class FocusManager
    {
        /// <summary>The element that has keyboard focus in the given root, or null when none has.</summary>
        public static object? GetFocusedElement(XamlRoot xamlRoot) => xamlRoot.FocusedElement;
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(global::Windows.UI.Color color) => Color = color;

        public global::Windows.UI.Color Color { get; set; }
    }

    public enum Stretch
    {
        None = 0,
        Fill = 1,
        Uniform = 2,
        UniformToFill = 3,
    }

    public class ImageSource : DependencyObject
    {
    }

    public class ImageBrush : Brush
    {
        public ImageSource? ImageSource { get; set; }

        public Stretch Stretch { get; set; } = Stretch.Fill;
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject? GetParent(DependencyObject reference) => (reference as UIElement)?.VisualParent;
    }
}

namespace Microsoft.UI.Xaml.Media.Animation
{
    public sealed class TransitionCollection : System.Collections.ObjectModel.Collection<object>
    {
    }
}

namespace Microsoft.UI.Xaml.Media.Imaging
{
    /// <summary>A bitmap whose 32-bit BGRA pixels the app writes through PixelBuffer.</summary>
    public class WriteableBitmap : ImageSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight) =>
            PixelBuffer = new global::Windows.Storage.Streams.Buffer(new byte[checked(pixelWidth * pixelHeight * 4)]);

        public global::Windows.Storage.Streams.IBuffer PixelBuffer { get; }

        /// <summary>Asks for a redraw after the pixels changed; the host draws no pixels, so nothing is cached to drop.</summary>
        public void Invalidate()
        {
        }
    }
}

namespace Microsoft.UI.Xaml.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush? Stroke { get; set; }

        public double StrokeThickness { get; set; } = 1.0;
    }

    public sealed class Rectangle : Shape
    {
    }
}
