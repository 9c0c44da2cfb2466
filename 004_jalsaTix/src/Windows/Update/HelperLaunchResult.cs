/*
 * Result of starting the updater helper: readiness and optional Win32 error code.
 */
namespace jalsaTix.Windows.Update;

internal readonly record struct HelperLaunchResult(bool IsReady, int? Win32Error);
