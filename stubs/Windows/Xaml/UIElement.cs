// Stands in for the WinUI 3 element tree (Microsoft.UI.Xaml): DependencyObject, UIElement with
// routed events, Visibility, FrameworkElement, Thickness, XamlRoot, ResourceDictionary and the drag arguments.
using FlyoutBase = Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase;
using DataPackageView = Windows.ApplicationModel.DataTransfer.DataPackageView;

namespace Microsoft.UI.Xaml
{
    public class DependencyObject
    {
        // Attached values (AutomationProperties.Name, FlyoutBase.AttachedFlyout), keyed by property name.
        private readonly Dictionary<string, object?> _attached = new();

        internal object? GetAttached(string name) => _attached.GetValueOrDefault(name);

        internal void SetAttached(string name, object? value) => _attached[name] = value;
    }

    public sealed class RoutedEvent
    {
        internal RoutedEvent(string name) => Name = name;

        internal string Name { get; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object? OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1,
    }

    public class UIElement : DependencyObject
    {
        private readonly List<(RoutedEvent Event, Delegate Handler, bool HandledEventsToo)> _handlers = new();

        public static RoutedEvent KeyDownEvent { get; } = new("KeyDown");

        public static RoutedEvent PreviewKeyDownEvent { get; } = new("PreviewKeyDown");

        public static RoutedEvent PointerPressedEvent { get; } = new("PointerPressed");

        public static RoutedEvent PointerMovedEvent { get; } = new("PointerMoved");

        public static RoutedEvent PointerReleasedEvent { get; } = new("PointerReleased");

        public static RoutedEvent PointerWheelChangedEvent { get; } = new("PointerWheelChanged");

        public XamlRoot? XamlRoot => VisualParent?.XamlRoot ?? OwnXamlRoot;

        public Visibility Visibility { get; set; }

        public Input.XYFocusKeyboardNavigationMode XYFocusKeyboardNavigation { get; set; }

        /// <summary>Set on the root element of a window's content.</summary>
        internal XamlRoot? OwnXamlRoot { get; set; }

        internal UIElement? VisualParent { get; set; }

        internal bool IsMeasureValid { get; private set; }

        public void AddHandler(RoutedEvent routedEvent, object handler, bool handledEventsToo)
        {
            ArgumentNullException.ThrowIfNull(routedEvent);
            if (handler is not Delegate del)
                throw new ArgumentException("The handler is not a delegate.", nameof(handler));
            _handlers.Add((routedEvent, del, handledEventsToo));
        }

        public void RemoveHandler(RoutedEvent routedEvent, object handler)
        {
            var index = _handlers.FindLastIndex(h => h.Event == routedEvent && Equals(h.Handler, handler));
            if (index >= 0)
                _handlers.RemoveAt(index);
        }

        /// <summary>Marks the layout as stale; the next layout pass measures the element again.</summary>
        public void InvalidateMeasure()
        {
            for (UIElement? element = this; element != null; element = element.VisualParent)
                element.IsMeasureValid = false;
        }

        /// <summary>
        /// Raises a routed event here and bubbles it up the visual tree. A handler sees an event
        /// already marked handled only when it was added with handledEventsToo.
        /// </summary>
        internal void RaiseRoutedEvent(RoutedEvent routedEvent, RoutedEventArgs args, Func<bool> isHandled)
        {
            args.OriginalSource ??= this;
            // Every event raised here climbs from this element to the root, preview events
            // included. In WinUI, PreviewKeyDown instead travels from the root down before KeyDown
            // bubbles up.
            for (UIElement? element = this; element != null; element = element.VisualParent)
            {
                foreach (var (evt, handler, handledEventsToo) in element._handlers.ToArray())
                {
                    if (evt == routedEvent && (handledEventsToo || !isHandled()))
                        handler.DynamicInvoke(element, args);
                }
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        public FlyoutBase? ContextFlyout { get; set; }

        public DependencyObject? Parent => VisualParent;

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        public ResourceDictionary Resources { get; set; } = new();
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }

        public bool Equals(Thickness other) =>
            Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;

        public override bool Equals(object? obj) => obj is Thickness other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

        public static bool operator ==(Thickness left, Thickness right) => left.Equals(right);

        public static bool operator !=(Thickness left, Thickness right) => !left.Equals(right);
    }

    public sealed class XamlRoot
    {
        /// <summary>Physical pixels per view pixel of the display the window is on.</summary>
        public double RasterizationScale { get; internal set; } = 1.0;

        internal DependencyObject? FocusedElement { get; set; }
    }

    public sealed class DragEventArgs : RoutedEventArgs
    {
        internal DragEventArgs(DataPackageView dataView) => DataView = dataView;

        public DataPackageView DataView { get; }
    }
}

namespace Microsoft.UI.Xaml.Automation
{
    public static class AutomationProperties
    {
        public static void SetName(DependencyObject element, string value) => element.SetAttached("AutomationProperties.Name", value);
    }
}
