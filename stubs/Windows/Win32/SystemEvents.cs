// Stands in for Windows' session and power notifications (Microsoft.Win32.SystemEvents): the
// served package throws PlatformNotSupportedException off Windows, and there is no Windows session
// here to lock, end or suspend, so the events can be subscribed to and are never raised.
namespace Microsoft.Win32;

public static class SystemEvents
{
    public static event SessionSwitchEventHandler? SessionSwitch;
    public static event SessionEndingEventHandler? SessionEnding;
    public static event PowerModeChangedEventHandler? PowerModeChanged;
}

public delegate void SessionSwitchEventHandler(object? sender, SessionSwitchEventArgs e);
public delegate void SessionEndingEventHandler(object? sender, SessionEndingEventArgs e);
public delegate void PowerModeChangedEventHandler(object? sender, PowerModeChangedEventArgs e);

public enum SessionSwitchReason
{
    ConsoleConnect = 1, ConsoleDisconnect, RemoteConnect, RemoteDisconnect, SessionLogon,
    SessionLogoff, SessionLock, SessionUnlock, SessionRemoteControl
}

public enum SessionEndReasons { Logoff = 1, SystemShutdown }

public enum PowerModes { Resume = 1, StatusChange, Suspend }

public class SessionSwitchEventArgs(SessionSwitchReason reason) : EventArgs
{
    public SessionSwitchReason Reason { get; } = reason;
}

public class SessionEndingEventArgs(SessionEndReasons reason) : EventArgs
{
    public SessionEndReasons Reason { get; } = reason;
    public bool Cancel { get; set; }
}

public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}
