// Stands in for the Windows system around the app (its theme and animations settings, window
// size, keyboard, a window's close button, drag and drop from the desktop, window messages) and
// for the screen (the printed pages). A test runs a launch on a thread of its own with Run and
// ends it with Exit, CloseWindow or Stop.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Microsoft.Maui.StandIn;

public static class WinUIHost
{
    private static readonly Dictionary<IWindow, string> s_shown = new();
    private static HostDispatcher? s_dispatcher;

    /// <summary>The system's app theme (Windows' default: light).</summary>
    public static ApplicationModel.AppTheme SystemTheme { get; set; } = ApplicationModel.AppTheme.Light;

    /// <summary>The system's "show animations" setting (Windows' default: on).</summary>
    public static bool AnimationsEnabled { get; set; } = true;

    /// <summary>The size a new window opens at, in view pixels.</summary>
    public static Graphics.Size WindowSize { get; set; } = new(1280, 800);

    /// <summary>The command-line arguments of the running launch.</summary>
    public static string[] LaunchArguments { get; private set; } = Environment.GetCommandLineArgs().Skip(1).ToArray();

    /// <summary>Every line the host prints: shown pages, opened addresses, dialog prompts.</summary>
    public static event Action<string>? Output;

    /// <summary>What the first window showed when last printed.</summary>
    public static string? LastPage { get; private set; }

    /// <summary>The app's first open window.</summary>
    public static Controls.Window? Window => Controls.Application.Current?.Windows.FirstOrDefault();

    /// <summary>
    /// Runs a launch on the calling thread until the app exits: what WinUI's generated Main does,
    /// with the given arguments in place of the process's.
    /// </summary>
    public static void Run(Func<Microsoft.UI.Xaml.Application> createApp, params string[] args)
    {
        LaunchArguments = args;
        Microsoft.UI.Xaml.Application.Run(_ => createApp(), args);
    }

    /// <summary>Ends the running app (Application.Exit): each window is asked to close first.</summary>
    public static void Exit() => Microsoft.UI.Xaml.Application.CurrentOrNull?.Exit();

    /// <summary>Ends the app's loop at once, as ending its process does: no window is asked to close.</summary>
    public static void Stop() => s_dispatcher?.Stop();

    /// <summary>The user clicks the first window's close button.</summary>
    public static void CloseWindow() => OnMainThread(() =>
        ((Window?.Handler?.PlatformView) as Microsoft.UI.Xaml.Window)?.AppWindow.RequestClose());

    /// <summary>
    /// The user presses a key in the first window while holding <paramref name="held"/>
    /// (Control, Shift, Menu, ...): PreviewKeyDown, then KeyDown reach the window's content.
    /// </summary>
    public static void PressKey(VirtualKey key, params VirtualKey[] held) => OnMainThread(() =>
    {
        if ((Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Content is not { } root)
            return;
        foreach (var modifier in held)
            InputKeyboardSource.SetDown(modifier, true);
        InputKeyboardSource.SetDown(key, true);
        try
        {
            var args = new KeyRoutedEventArgs(key);
            root.RaiseRoutedEvent(Microsoft.UI.Xaml.UIElement.PreviewKeyDownEvent, args, () => args.Handled);
            root.RaiseRoutedEvent(Microsoft.UI.Xaml.UIElement.KeyDownEvent, args, () => args.Handled);
        }
        finally
        {
            InputKeyboardSource.SetDown(key, false);
            foreach (var modifier in held)
                InputKeyboardSource.SetDown(modifier, false);
        }
    });

    /// <summary>A window message (e.g. WM_QUERYENDSESSION 0x11) reaches the first window.</summary>
    public static void SendPlatformMessage(uint messageId, nint wParam = 0, nint lParam = 0) => OnMainThread(() =>
    {
        if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow)
            return;
        var args = new WindowsPlatformMessageEventArgs(0, messageId, wParam, lParam);
        MauiWinUIApplication.Current.Services.GetRequiredService<ILifecycleEventService>()
            .InvokeEvents<WindowsLifecycle.OnPlatformMessage>(nameof(WindowsLifecycle.OnPlatformMessage), del => del(platformWindow, args));
    });

    /// <summary>The user drops files from the desktop onto a view: its drop recognizers get them.</summary>
    public static void DropFiles(View target, params string[] paths) => OnMainThread(() =>
    {
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.Formats[global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems] =
            paths.Select(p => (global::Windows.Storage.IStorageItem)new global::Windows.Storage.StorageFile(Path.GetFullPath(p))).ToList();
        var platformArgs = (PlatformDropEventArgs)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(PlatformDropEventArgs));
        PlatformDropEventArgsExtensions.Attach(platformArgs, new Microsoft.UI.Xaml.DragEventArgs(package.GetView()));
        // A drop's arguments and its delivery are internal to MAUI (its platform code makes them).
        const System.Reflection.BindingFlags Internal = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        var args = (DropEventArgs)Activator.CreateInstance(typeof(DropEventArgs), Internal, null,
            [new DataPackage().View, (Func<IElement?, Graphics.Point?>)(_ => null), platformArgs], null)!;
        var sendDrop = typeof(DropGestureRecognizer).GetMethod("SendDrop", Internal)!;
        foreach (var recognizer in target.GestureRecognizers.OfType<DropGestureRecognizer>().Where(r => r.AllowDrop))
            _ = (Task)sendDrop.Invoke(recognizer, [args])!;
    });

    /// <summary>The user taps (clicks) a view: its tap recognizers for a single primary tap get it.</summary>
    public static void Tap(View target) => OnMainThread(() =>
    {
        // A tap's delivery is internal to MAUI (its platform code makes it).
        var sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        foreach (var recognizer in target.GestureRecognizers.OfType<TapGestureRecognizer>()
                     .Where(r => r.NumberOfTapsRequired == 1 && r.Buttons.HasFlag(ButtonsMask.Primary)).ToList())
            sendTapped.Invoke(recognizer, [target, null]);
    });

    internal static void Print(string line)
    {
        Console.WriteLine(line);
        Output?.Invoke(line);
    }

    internal static void OnStarting(Microsoft.UI.Xaml.Application app, HostDispatcher dispatcher)
    {
        s_dispatcher = dispatcher;
        s_shown.Clear();
        DispatcherProvider.SetCurrent(new HostDispatcherProvider(dispatcher));
        // MainThread of Essentials' net10.0 build has no platform part; the host's main thread is it.
        typeof(MainThread).GetMethod("SetCustomImplementation", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(action => dispatcher.Dispatch(action))]);
        HostEssentials.Install();
    }

    internal static void OnStopped()
    {
        s_dispatcher = null;
        DispatcherProvider.SetCurrent(null);
    }

    /// <summary>Prints each open window's page when what it shows has changed.</summary>
    internal static void Render(IApplication? application)
    {
        if (application == null)
            return;
        var windows = application.Windows;
        foreach (var window in windows.OfType<Controls.Window>())
        {
            var text = PagePrinter.Describe(window);
            if (s_shown.TryGetValue(window, out var previous) && previous == text)
                continue;
            s_shown[window] = text;
            if (window == windows[0])
                LastPage = text;
            Print(text);
        }
        foreach (var closed in s_shown.Keys.Where(w => !windows.Contains(w)).ToList())
            s_shown.Remove(closed);
    }

    private static void OnMainThread(Action action)
    {
        var dispatcher = s_dispatcher ?? throw new InvalidOperationException("No app is running.");
        if (dispatcher.IsDispatchRequired)
            dispatcher.Dispatch(action);
        else
            action();
    }
}
