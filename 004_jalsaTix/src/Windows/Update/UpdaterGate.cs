/*
 * Talks to a running updater helper through named kernel objects whose names are derived from the
 * install folder. The existence of the mutex means the helper is running, and setting the named
 * event asks it to activate.
 */
using jalsaTix.Updater.Shared;

namespace jalsaTix.Windows.Update;

internal static class UpdaterGate
{
    public static bool IsHelperRunning(string installFolder)
    {
        return UpdateNativeMethods.MutexExists(UpdaterNames.MutexName(installFolder));
    }

    public static bool SignalActivate(string installFolder)
    {
        // -1 is ASFW_ANY, which allows any process to set the foreground window, so the signalled
        // helper can bring itself forward.
        UpdateNativeMethods.AllowSetForegroundWindow(-1);

        var handle = UpdateNativeMethods.OpenEventW(
            UpdateNativeMethods.EVENT_MODIFY_STATE,
            false,
            UpdaterNames.ActivateEventName(installFolder));
        // A zero handle means the event could not be opened, typically because no helper has
        // created it.
        if (handle == nint.Zero)
        {
            return false;
        }

        try
        {
            return UpdateNativeMethods.SetEvent(handle);
        }
        finally
        {
            // The handle is closed in finally even if SetEvent fails.
            UpdateNativeMethods.CloseHandle(handle);
        }
    }
}
