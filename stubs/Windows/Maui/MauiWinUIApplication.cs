// Stands in for Microsoft.Maui.MauiWinUIApplication, the WinUI application class of MAUI's
// Windows build: on launch it builds the MauiApp, gives the MAUI Application its handler and
// creates the window through IApplication.CreateWindow, then runs the window's lifecycle calls.
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Microsoft.UI.Xaml;

namespace Microsoft.Maui;

public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
{
    private bool _contentLoaded;

    public static new MauiWinUIApplication Current => (MauiWinUIApplication)Microsoft.UI.Xaml.Application.Current;

    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    /// <summary>
    /// Loads the app's markup (App.xaml: the application object, no resources). As the code that
    /// WinUI generates for it does, it reports exceptions that reach the app unhandled.
    /// </summary>
    protected void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        UnhandledException += (_, e) => Console.Error.WriteLine("Unhandled exception: " + e.Exception);
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        var mauiApp = CreateMauiApp();
        Services = mauiApp.Services;
        IPlatformApplication.Current = this;

        Application = Services.GetRequiredService<IApplication>();
        var handler = new HostApplicationHandler(this);
        handler.SetMauiContext(new MauiContext(Services));
        handler.SetVirtualView(Application);

        CreatePlatformWindow(null);
    }

    /// <summary>Creates a MAUI window and its WinUI window, shows it and runs its opening lifecycle calls.</summary>
    internal void CreatePlatformWindow(IPersistedState? state)
    {
        var scope = Services.CreateScope();
        var context = new MauiContext(new HostAlerts.Services(scope.ServiceProvider));
        // Windows' ticker fires on the UI thread; MAUI's plain ticker fires on a timer thread, where
        // it races the main thread's animation list. Its ticks are handed to this thread instead.
        if (scope.ServiceProvider.GetService<Animations.IAnimationManager>()?.Ticker is { Fire: { } fire } ticker
            && Dispatching.Dispatcher.GetForCurrentThread() is { } dispatcher)
            ticker.Fire = () => dispatcher.Dispatch(fire);
        var window = Application.CreateWindow(state == null ? new ActivationState(context) : new ActivationState(context, state));

        var handler = new HostWindowHandler();
        handler.SetMauiContext(context);
        handler.SetVirtualView(window);
        handler.PlatformView.Closed += (_, _) => scope.Dispose();
        HostAlerts.Attach((Controls.Window)window);

        var size = WinUIHost.WindowSize;
        window.FrameChanged(new Graphics.Rect(0, 0, size.Width, size.Height));
        window.Created();
        handler.PlatformView.Activate();
        window.Activated();
    }

    internal override void OnIdle() => WinUIHost.Render(Application);
}
