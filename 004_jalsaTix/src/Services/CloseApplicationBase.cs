/*
 * Asks the running application, if any, to quit on the main thread.
 */
namespace jalsaTix.Services;

public class CloseApplicationBase
{
    public static void CloseApplication() => 
        MainThread.BeginInvokeOnMainThread(() => Application.Current?.Quit());
}
