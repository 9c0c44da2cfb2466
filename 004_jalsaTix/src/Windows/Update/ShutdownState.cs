/*
 * Reports, on each read, whether Windows says the session is shutting down.
 */
namespace jalsaTix.Windows.Update;

internal static class ShutdownState
{
    public static bool IsShuttingDown => UpdateNativeMethods.GetSystemMetrics(UpdateNativeMethods.SmShuttingDown) != 0;
}
