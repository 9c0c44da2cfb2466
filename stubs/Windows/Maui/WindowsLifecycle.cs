// Stands in for the members of MAUI's Windows build that the net10.0 build lacks: the Windows
// lifecycle events (ConfigureLifecycleEvents(e => e.AddWindows(...))) and the window message
// arguments of Microsoft.Maui.Platform.
using Microsoft.Maui.Platform;

namespace Microsoft.Maui.LifecycleEvents
{
    public interface IWindowsLifecycleBuilder : ILifecycleBuilder
    {
    }

    public static class WindowsLifecycle
    {
        /// <summary>A window message reached a window (WndProc).</summary>
        public delegate void OnPlatformMessage(Microsoft.UI.Xaml.Window window, WindowsPlatformMessageEventArgs args);
    }

    public static class WindowsLifecycleExtensions
    {
        public static ILifecycleBuilder AddWindows(this ILifecycleBuilder builder, Action<IWindowsLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new WindowsLifecycleBuilder(builder));
            return builder;
        }

        public static IWindowsLifecycleBuilder OnPlatformMessage(this IWindowsLifecycleBuilder lifecycle, WindowsLifecycle.OnPlatformMessage del)
        {
            lifecycle.AddEvent(nameof(WindowsLifecycle.OnPlatformMessage), del);
            return lifecycle;
        }

        private sealed class WindowsLifecycleBuilder(ILifecycleBuilder builder) : IWindowsLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action)
                where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public class WindowsPlatformMessageEventArgs : EventArgs
    {
        public WindowsPlatformMessageEventArgs(IntPtr hwnd, uint messageId, IntPtr wParam, IntPtr lParam)
        {
            Hwnd = hwnd;
            MessageId = messageId;
            WParam = wParam;
            LParam = lParam;
        }

        public IntPtr Hwnd { get; }

        public uint MessageId { get; }

        public IntPtr WParam { get; }

        public IntPtr LParam { get; }

        /// <summary>The message's result when a handler sets Handled.</summary>
        public IntPtr Result { get; set; }

        public bool Handled { get; set; }
    }
}
