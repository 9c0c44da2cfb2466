/*
 * Gives the Windows build inert autofill answers. Every query reports no support, nothing enabled
 * and an empty browser-status list, and each action does nothing or returns false; only the app
 * name is read from elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Autofill;

namespace jalsaTix.Autofill;

public class AutofillInfo
{
    public static void OpenAutofillSettings() { }

    public static bool AutofillServiceEnabled() => false;

    public static bool SupportsAutofillService() => false;

    public static void DisableAutofillService() { }

    public static Task<IReadOnlyList<BrowserAutofillStatus>> GetBrowserAutofillStatusesAsync()
        => Task.FromResult<IReadOnlyList<BrowserAutofillStatus>>(Array.Empty<BrowserAutofillStatus>());

    public static string GetAppName() => jalsaTix.Windows.WindowsAppName.DisplayName;

    /// <summary>
    /// Returns the package name unchanged as the label.
    /// </summary>
    public static string GetBrowserLabel(string packageName) => packageName;

    public static bool OpenBrowserAutofillSettings(string packageName) => false;

    public static bool LaunchBrowser(string packageName) => false;
}
