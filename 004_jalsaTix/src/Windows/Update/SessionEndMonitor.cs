using jalsaTix.ItemDataLib.Updates;
using Microsoft.Maui.Platform;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Records why the app is exiting from the window messages Windows sends when the session ends
/// or Restart Manager closes the app, so the exit decision does not start the installer then.
/// </summary>
public static class SessionEndMonitor
{
    private static int s_cause = (int)ExitCause.User;

    public static ExitCause Cause => (ExitCause)Volatile.Read(ref s_cause);

    /// <summary>Window message hook (WindowsLifecycle.OnPlatformMessage).</summary>
    public static void OnPlatformMessage(Microsoft.UI.Xaml.Window window, WindowsPlatformMessageEventArgs args)
    {
        var next = ExitCauseRule.Classify(Cause, args.MessageId, (ulong)args.WParam, (ulong)args.LParam);
        Volatile.Write(ref s_cause, (int)next);
    }
}
