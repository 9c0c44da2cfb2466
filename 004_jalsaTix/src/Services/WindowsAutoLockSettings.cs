namespace jalsaTix.Services;

/// <summary>
/// Preference helpers for the Windows-only "lock after N minutes of inactivity"
/// feature. Values are minutes; 0 disables auto-lock.
/// </summary>
public static class WindowsAutoLockSettings
{
    /// <summary>
    /// Changing this key leaves previously saved choices unread, and users fall back to the
    /// default.
    /// </summary>
    public const string PreferenceKey = "Windows.AutoLockMinutes";

    /// <summary>Default idle timeout (minutes) used when the user has not chosen one.</summary>
    public const int DefaultMinutes = 10;

    /// <summary>Sentinel value meaning "never lock on inactivity".</summary>
    public const int NeverMinutes = 0;

    /// <summary>Selectable timeout values (minutes); <see cref="NeverMinutes"/> disables it.</summary>
    public static readonly int[] AllowedMinutes = { 1, 5, 10, 15, 30, 60 };

    /// <summary>Returns the configured idle timeout in minutes (<see cref="NeverMinutes"/> = disabled).</summary>
    public static int GetMinutes() => Preferences.Default.Get(PreferenceKey, DefaultMinutes);

    /// <summary>Stores the idle timeout in minutes (0 disables auto-lock).</summary>
    public static void SetMinutes(int minutes) => Preferences.Default.Set(PreferenceKey, minutes);
}
