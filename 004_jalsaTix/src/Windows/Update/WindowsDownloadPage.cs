/*
 * Opens the fixed Windows download page in the default browser, and any failure to open it is
 * silently ignored.
 */
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Windows.Update;

internal static class WindowsDownloadPage
{
    public const string Url = "https://app-downloads.example/windows";

    public static async Task OpenAsync()
    {
        try
        {
            await Browser.Default.OpenAsync(new Uri(Url));
        }
        catch (Exception)
        {
        }
    }
}
