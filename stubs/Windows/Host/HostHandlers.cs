// Stands in for MAUI's Windows ApplicationHandler and WindowHandler: the application's handler
// (whose MauiContext app code reads, and which carries Quit, OpenWindow and CloseWindow to the
// WinUI application) and a window's handler, whose platform view is the WinUI window.
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui.StandIn;

internal sealed class HostApplicationHandler(MauiWinUIApplication platformApplication)
    : ElementHandler<IApplication, MauiWinUIApplication>(Mapper, CommandMapper)
{
    private static readonly IPropertyMapper<IApplication, HostApplicationHandler> Mapper =
        new PropertyMapper<IApplication, HostApplicationHandler>(ElementMapper);

    private static readonly CommandMapper<IApplication, HostApplicationHandler> CommandMapper =
        new(ElementCommandMapper)
        {
            // Application.Quit
            ["Terminate"] = (handler, _, _) => handler.PlatformView.Exit(),
            [nameof(IApplication.OpenWindow)] = (handler, _, args) =>
                handler.PlatformView.CreatePlatformWindow((args as OpenWindowRequest)?.State),
            [nameof(IApplication.CloseWindow)] = (_, _, args) =>
                ((args as IWindow)?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Close(),
        };

    protected override MauiWinUIApplication CreatePlatformElement() => platformApplication;
}

internal sealed class HostWindowHandler() : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>(Mapper)
{
    private static readonly IPropertyMapper<IWindow, HostWindowHandler> Mapper =
        new PropertyMapper<IWindow, HostWindowHandler>(ElementMapper);

    protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new() { Content = new WindowRootPanel() };

    protected override void ConnectHandler(Microsoft.UI.Xaml.Window platformView) => platformView.Closed += OnClosed;

    protected override void DisconnectHandler(Microsoft.UI.Xaml.Window platformView) => platformView.Closed -= OnClosed;

    // The WinUI window closed: the MAUI window goes through its last lifecycle calls.
    private void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
    {
        var window = VirtualView;
        window.Deactivated();
        window.Destroying();
    }
}

/// <summary>The root element of a window's content, where keyboard input arrives.</summary>
internal sealed class WindowRootPanel : Microsoft.UI.Xaml.Controls.Panel
{
}
