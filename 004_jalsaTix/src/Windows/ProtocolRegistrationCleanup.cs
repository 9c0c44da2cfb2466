/*
 * Removes this product's protocol registrations under the current user that ProtocolCleanupRule
 * says to drop. FindRegisteredExePaths starts from the app-runtime applications key. For each
 * application it reads the ProgID mapped to the product scheme, then parses the executable path
 * from that ProgID's open command, collecting each distinct path once. Run hands each path, the
 * running process's path and whether the file exists to ProtocolCleanupRule.ShouldUnregister. It
 * unregisters the ones it approves through ActivationRegistrationManager. Failures never escape
 * Run: an error on one entry skips it, and any other error ends the pass.
 */
using jalsaTix.ItemDataLib.Updates;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;

namespace jalsaTix.Windows;

// Removes protocol registrations for this product that no longer point at
// the running executable.
internal static class ProtocolRegistrationCleanup
{
    private const string ApplicationsKey = @"Software\Microsoft\WindowsAppRuntimeApplications";
    private static readonly string[] CapabilitiesKeyNames = { "Capabilties", "Capabilities" };

    internal static void Run()
    {
        int removed = 0;
        try
        {
            var currentExe = Environment.ProcessPath;
            foreach (var storedExe in FindRegisteredExePaths())
            {
                // Environment.ProcessPath can be null and is passed through unchanged; the rule
                // decides how that case is treated.
                if (!ProtocolCleanupRule.ShouldUnregister(storedExe, currentExe, File.Exists(storedExe)))
                    continue;

                try
                {
                    ActivationRegistrationManager.UnregisterForProtocolActivation(
                        ProductProtocol.Scheme,
                        storedExe);
                    removed++;
                }
                catch (Exception)
                {
                    // A failed unregistration leaves that entry in place.
                }
            }
        }
        catch (Exception)
        {
            // The cleanup is best effort.
        }
    }

    internal static IReadOnlyList<string> FindRegisteredExePaths()
    {
        var paths = new List<string>();
        using var root = Registry.CurrentUser.OpenSubKey(ApplicationsKey);
        // A missing applications key means nothing is registered, and the empty list is returned.
        if (root == null)
            return paths;

        foreach (var appId in root.GetSubKeyNames())
        {
            using var application = root.OpenSubKey(appId);
            var progId = ReadProgId(application);
            if (progId == null)
                continue;

            using var command = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\" + progId + @"\shell\open\command");
            string path;
            // The comparison is ordinal, so paths differing only in case, such as C:\A\app.exe and
            // c:\a\app.exe, are both kept.
            if (ProtocolCleanupRule.TryParseRegisteredExePath(command?.GetValue(string.Empty) as string, out path)
                && path != null
                && !paths.Contains(path, StringComparer.Ordinal))
            {
                paths.Add(path);
            }
        }

        return paths;
    }

    private static string? ReadProgId(RegistryKey? application)
    {
        if (application == null)
            return null;

        // Both subkey spellings are tried in array order, and the first non-empty ProgID found
        // wins.
        foreach (var capabilitiesName in CapabilitiesKeyNames)
        {
            using var urlAssociations = application.OpenSubKey(capabilitiesName + @"\UrlAssociations");
            var progId = urlAssociations?.GetValue(ProductProtocol.Scheme) as string;
            if (!string.IsNullOrEmpty(progId))
                return progId;
        }

        return null;
    }
}
