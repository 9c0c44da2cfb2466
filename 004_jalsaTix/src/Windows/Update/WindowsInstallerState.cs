/*
 * Reports busy whenever the named global mutex exists, checking again on each read.
 */
namespace jalsaTix.Windows.Update;

internal static class WindowsInstallerState
{
    public const string MutexName = "Global\\_MSIExecute";

    public static bool IsBusy
    {
        get
        {
            return UpdateNativeMethods.MutexExists(MutexName);
        }
    }
}
