using System.Runtime.InteropServices;
using System.Text;

namespace jalsaTix.Windows.Update;

/// <summary>
/// kernel32 and user32 calls of the update flow, declared as Windows declares them.
/// </summary>
internal static class UpdateNativeMethods
{
    internal const int SmShuttingDown = 0x2000;
    internal const uint EVENT_MODIFY_STATE = 0x0002;
    internal const uint SYNCHRONIZE = 0x00100000;
    internal const uint WaitObject0 = 0x00000000;
    internal const uint CreateBreakawayFromJob = 0x01000000;
    internal const int ErrorAccessDenied = 5;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo
    {
        public int Cb;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X;
        public int Y;
        public int XSize;
        public int YSize;
        public int XCountChars;
        public int YCountChars;
        public int FillAttribute;
        public int Flags;
        public short ShowWindow;
        public short Reserved2Size;
        public nint Reserved2;
        public nint StdInput;
        public nint StdOutput;
        public nint StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessInformation
    {
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// True when a mutex of this name exists in the session. Access denied still means it exists
    /// (another user's or a higher integrity level's mutex).
    /// </summary>
    internal static bool MutexExists(string name)
    {
        var handle = OpenMutexW(SYNCHRONIZE, false, name);
        if (handle != nint.Zero)
        {
            CloseHandle(handle);
            return true;
        }

        return Marshal.GetLastWin32Error() == ErrorAccessDenied;
    }

    [DllImport("user32.dll")]
    internal static extern int GetSystemMetrics(int index);

    /// <summary>processId is a DWORD; -1 (ASFW_ANY) lets any process set the foreground window.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint OpenEventW(
        uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetEvent(nint handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenMutexW(
        uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CreateProcessW(
        string applicationName, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint creationFlags, nint environment,
        string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);
}
