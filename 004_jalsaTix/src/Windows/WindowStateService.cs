using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.UI.Windowing;

namespace jalsaTix.Windows;

/// <summary>
/// The app's one desktop window: restores and saves its position and size, brings it to the front,
/// marks the locked state in its title, and hides it while the screen is captured.
/// </summary>
internal static class WindowStateService
{
    private const string KeyX = "Windows.Window.X";
    private const string KeyY = "Windows.Window.Y";
    private const string KeyWidth = "Windows.Window.Width";
    private const string KeyHeight = "Windows.Window.Height";

    /// <summary>Saved sizes below this are ignored, so a collapsed window is not restored.</summary>
    private const double MinimumRestoredSize = 200;

    /// <summary>Time for the compositor to drop the hidden window before the screen is read.</summary>
    private static readonly TimeSpan CaptureHideDelay = TimeSpan.FromMilliseconds(250);

    private static Microsoft.Maui.Controls.Window? s_window;
    private static string? s_titleBeforeLock;
    private static bool s_isHiddenForCapture;

    /// <summary>The system window around the app's window; null before the native window exists.</summary>
    public static AppWindow? CurrentAppWindow => PlatformWindow?.AppWindow;

    private static Microsoft.UI.Xaml.Window? PlatformWindow => s_window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

    /// <summary>Takes the window as the app's window and restores its saved geometry.</summary>
    public static void Apply(Microsoft.Maui.Controls.Window window)
    {
        s_window = window;
        if (string.IsNullOrEmpty(window.Title))
            window.Title = WindowsAppName.DisplayName;

        var width = Preferences.Default.Get(KeyWidth, 0d);
        var height = Preferences.Default.Get(KeyHeight, 0d);
        if (width < MinimumRestoredSize || height < MinimumRestoredSize)
            return;

        window.X = Preferences.Default.Get(KeyX, window.X);
        window.Y = Preferences.Default.Get(KeyY, window.Y);
        window.Width = width;
        window.Height = height;
    }

    /// <summary>Saves the window's position and size; a window hidden for a capture is not saved.</summary>
    public static void Persist()
    {
        var window = s_window;
        if (window is null || s_isHiddenForCapture
            || window.Width < MinimumRestoredSize || window.Height < MinimumRestoredSize)
            return;

        Preferences.Default.Set(KeyX, window.X);
        Preferences.Default.Set(KeyY, window.Y);
        Preferences.Default.Set(KeyWidth, window.Width);
        Preferences.Default.Set(KeyHeight, window.Height);
    }

    /// <summary>Shows the window and makes it the foreground window (a second launch, a callback).</summary>
    public static void BringToFront()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CurrentAppWindow?.Show();
            PlatformWindow?.Activate();
        });
    }

    /// <summary>While the vault is locked the title shows only the app's name.</summary>
    public static void ApplyLockedAppearance()
    {
        var window = s_window;
        if (window is null)
            return;

        s_titleBeforeLock ??= window.Title;
        window.Title = WindowsAppName.DisplayName;
    }

    /// <summary>After unlock the title the window had before the lock comes back.</summary>
    public static void ClearLockedAppearance()
    {
        var window = s_window;
        if (window is null || s_titleBeforeLock is null)
            return;

        window.Title = s_titleBeforeLock;
        s_titleBeforeLock = null;
    }

    /// <summary>Hides the window so it is not part of a screen capture, and waits until it is gone.</summary>
    public static async Task HideMainWindowForCapture()
    {
        var appWindow = CurrentAppWindow;
        if (appWindow is null || !appWindow.IsVisible)
            return;

        s_isHiddenForCapture = true;
        appWindow.Hide();
        await Task.Delay(CaptureHideDelay);
    }

    /// <summary>Shows the window again after a capture and brings it to the front.</summary>
    public static void RestoreMainWindowAfterCapture()
    {
        if (!s_isHiddenForCapture)
            return;

        s_isHiddenForCapture = false;
        CurrentAppWindow?.Show();
        PlatformWindow?.Activate();
    }
}
