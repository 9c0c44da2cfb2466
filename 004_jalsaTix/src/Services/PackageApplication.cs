/*
 * Supplies app identity values: the package name from AppInfo, a display name from WindowsAppName,
 * an empty tracking id, and voting always off.
 */
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Services;

public class PackageApplication
{
    public string PackageName => AppInfo.Current.PackageName;

    public string GATrackingId => string.Empty;

    public string GetAppName()
    {
        return jalsaTix.Windows.WindowsAppName.DisplayName;
    }

    public bool IsShowVote()
    {
        return false;
    }

    public void SetShowVote(bool vote)
    {
    }
}
