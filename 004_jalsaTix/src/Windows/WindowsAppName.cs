/*
 * Reads the display name from the update contour that the current update environment selects.
 */
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Windows.Update;

namespace jalsaTix.Windows;

internal static class WindowsAppName
{
    public static string DisplayName => UpdateContours.Get(UpdateEnvironment.CurrentContour).DisplayName;
}
