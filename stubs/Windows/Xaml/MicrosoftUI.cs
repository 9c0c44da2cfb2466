// Stands in for Microsoft.UI (Colors, ColorHelper), Microsoft.UI.Input (InputKeyboardSource, PointerPoint) and
// Microsoft.UI.Windowing (AppWindow, the system window around a XAML window).
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI
{
    public static class Colors
    {
        public static global::Windows.UI.Color Transparent { get; } = global::Windows.UI.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
    }

    public static class ColorHelper
    {
        public static global::Windows.UI.Color FromArgb(byte a, byte r, byte g, byte b) => global::Windows.UI.Color.FromArgb(a, r, g, b);
    }
}

namespace Microsoft.UI.Input
{
    public static class InputKeyboardSource
    {
        private static readonly HashSet<VirtualKey> s_down = new();

        /// <summary>The state of a key as the thread's last keyboard input left it (Down while held).</summary>
        public static CoreVirtualKeyStates GetKeyStateForCurrentThread(VirtualKey virtualKey)
        {
            lock (s_down)
                return s_down.Contains(virtualKey) ? CoreVirtualKeyStates.Down : CoreVirtualKeyStates.None;
        }

        /// <summary>Records keys going down or up as the host's keyboard input arrives.</summary>
        internal static void SetDown(VirtualKey key, bool down)
        {
            lock (s_down)
            {
                if (down)
                    s_down.Add(key);
                else
                    s_down.Remove(key);
            }
        }
    }

    public sealed class PointerPoint
    {
        internal PointerPoint(global::Windows.Foundation.Point position) => Position = position;

        /// <summary>Where the pointer is, relative to the element it was asked for.</summary>
        public global::Windows.Foundation.Point Position { get; }
    }
}

namespace Microsoft.UI.Windowing
{
    public enum AppWindowPresenterKind
    {
        Default = 0,
        CompactOverlay = 1,
        FullScreen = 2,
        Overlapped = 3,
    }

    public sealed class AppWindowClosingEventArgs
    {
        internal AppWindowClosingEventArgs() { }

        public bool Cancel { get; set; }
    }

    public sealed class AppWindow
    {
        private readonly Xaml.Window _window;

        internal AppWindow(Xaml.Window window) => _window = window;

        /// <summary>Raised when the user asks to close the window (close button, Alt+F4); Cancel keeps it open.</summary>
        public event TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;

        public bool IsVisible { get; private set; }

        internal AppWindowPresenterKind PresenterKind { get; private set; } = AppWindowPresenterKind.Overlapped;

        /// <summary>The window's rectangle on the virtual screen, in physical pixels.</summary>
        internal global::Windows.Graphics.RectInt32 Bounds { get; private set; }

        public void SetPresenter(AppWindowPresenterKind appWindowPresenterKind) => PresenterKind = appWindowPresenterKind;

        public void MoveAndResize(global::Windows.Graphics.RectInt32 rect) => Bounds = rect;

        public void Show() => IsVisible = true;

        public void Hide() => IsVisible = false;

        /// <summary>A user's close request: raises Closing and closes the window unless a handler cancelled.</summary>
        internal void RequestClose()
        {
            var args = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, args);
            if (!args.Cancel)
                _window.Close();
        }
    }
}
