using Microsoft.Win32;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Reads where Windows Installer registered the product: the InstallLocation of its entry under
/// the Uninstall key (per machine first, then per user).
/// </summary>
internal static class InstallInfoReader
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>The registered install folder, or null when the product is not registered.</summary>
    public static string? ReadInstallFolder(string productName)
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var uninstall = root.OpenSubKey(UninstallKey);
                if (uninstall is null)
                    continue;

                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var entry = uninstall.OpenSubKey(name);
                    if (!string.Equals(entry?.GetValue("DisplayName") as string, productName, StringComparison.Ordinal))
                        continue;
                    if (entry?.GetValue("InstallLocation") is string folder && folder.Length > 0)
                        return folder;
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
            {
                // An unreadable hive, or a system with no registry, counts as no registration there.
            }
        }

        return null;
    }

    /// <summary>Same folder when the full paths match, ignoring case and trailing separators.</summary>
    public static bool SameFolder(string first, string second)
    {
        return string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string folder) => Path.GetFullPath(folder).TrimEnd('\\', '/');
}
