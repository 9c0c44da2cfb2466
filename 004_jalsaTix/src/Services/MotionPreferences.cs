/*
 * Turns the Windows animations setting into durations: callers get zero milliseconds when
 * animations are off and their requested value otherwise.
 */
using Windows.UI.ViewManagement;

namespace jalsaTix.Services;

public static class MotionPreferences
{
    private static readonly UISettings s_uiSettings = new();

    public static bool IsReducedMotion() => !s_uiSettings.AnimationsEnabled;

    public static uint AnimationDuration(uint requestedMs) =>
        IsReducedMotion() ? 0u : requestedMs;
}
