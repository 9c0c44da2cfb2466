// Stands in for Microsoft.UI.Xaml.Application and Window: the WinUI application object that owns
// the main thread's message loop, and the top-level XAML window. Here the loop is the host's
// dispatcher loop (Host/HostDispatcher.cs); a window is shown by the host's page printer.
using Microsoft.Maui.StandIn;
using Microsoft.UI.Windowing;
using Windows.Foundation;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams
    {
        internal ApplicationInitializationCallbackParams() { }
    }

    public sealed class LaunchActivatedEventArgs
    {
        internal LaunchActivatedEventArgs(string arguments) => Arguments = arguments;

        /// <summary>The launch's command-line arguments, as one string.</summary>
        public string Arguments { get; }
    }

    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    public sealed class UnhandledExceptionEventArgs
    {
        internal UnhandledExceptionEventArgs(Exception exception) => Exception = exception;

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public class Application
    {
        private static Application? s_current;
        private readonly List<Window> _openWindows = new();
        private HostDispatcher? _dispatcher;
        private Exception? _fatal;

        public Application() => s_current = this;

        public static Application Current => s_current ?? throw new InvalidOperationException("No application is running.");

        internal static Application? CurrentOrNull => s_current;

        /// <summary>Raised for an exception that escaped work run on the main thread; Handled keeps the app running.</summary>
        public event UnhandledExceptionEventHandler? UnhandledException;

        internal HostDispatcher Dispatcher => _dispatcher ?? throw new InvalidOperationException("The application has not started.");

        /// <summary>
        /// Starts the app on this thread: the callback creates the Application, OnLaunched runs with
        /// the process's command-line arguments, and the message loop runs until the app exits.
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback) =>
            Run(callback, Environment.GetCommandLineArgs().Skip(1).ToArray());

        /// <summary>Ends the app: each open window is asked to close (as its close button does), then the loop ends.</summary>
        public void Exit()
        {
            if (_dispatcher == null)
                return;
            _dispatcher.Dispatch(() =>
            {
                foreach (var window in _openWindows.ToArray())
                    window.AppWindow.RequestClose();
                if (_openWindows.Count == 0)
                    _dispatcher.Stop();
            });
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        /// <summary>Called on the main thread each time its queue runs dry.</summary>
        internal virtual void OnIdle()
        {
        }

        internal static void Run(ApplicationInitializationCallback callback, string[] args)
        {
            var dispatcher = new HostDispatcher(Thread.CurrentThread);
            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext(dispatcher));
            try
            {
                callback(new ApplicationInitializationCallbackParams());
                var app = Current;
                app._dispatcher = dispatcher;
                WinUIHost.OnStarting(app, dispatcher);
                dispatcher.Dispatch(() => app.OnLaunched(new LaunchActivatedEventArgs(string.Join(' ', args))));
                dispatcher.Run(app.OnIdle, app.OnUnhandledException);
                if (app._fatal != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(app._fatal);
            }
            finally
            {
                WinUIHost.OnStopped();
                s_current = null;
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        internal void OnWindowOpened(Window window) => _openWindows.Add(window);

        /// <summary>The app ends when its last window closes.</summary>
        internal void OnWindowClosed(Window window)
        {
            _openWindows.Remove(window);
            if (_openWindows.Count == 0)
                _dispatcher?.Stop();
        }

        // An exception nobody handles ends the app, as it does on Windows.
        private void OnUnhandledException(Exception exception)
        {
            var args = new UnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            if (args.Handled)
                return;
            _fatal = exception;
            _dispatcher?.Stop();
        }
    }

    public sealed class WindowEventArgs
    {
        internal WindowEventArgs() { }
    }

    public class Window
    {
        private UIElement? _content;
        private bool _isOpen;
        private bool _isClosed;

        public Window() => AppWindow = new AppWindow(this);

        public AppWindow AppWindow { get; }

        public UIElement? Content
        {
            get => _content;
            set
            {
                if (_content != null)
                    _content.OwnXamlRoot = null;
                _content = value;
                if (value != null)
                    value.OwnXamlRoot = new XamlRoot();
            }
        }

        public event TypedEventHandler<object, WindowEventArgs>? Closed;

        /// <summary>Shows the window and brings it to the foreground.</summary>
        public void Activate()
        {
            if (_isClosed)
                throw new InvalidOperationException("The window has been closed.");
            if (!_isOpen)
            {
                _isOpen = true;
                Application.Current.OnWindowOpened(this);
            }
            AppWindow.Show();
        }

        public void Close()
        {
            if (_isClosed)
                return;
            _isClosed = true;
            AppWindow.Hide();
            Closed?.Invoke(this, new WindowEventArgs());
            if (_isOpen)
                Application.CurrentOrNull?.OnWindowClosed(this);
        }
    }
}
