/*
 * Returns localized Windows failure messages. Two of them fill a format placeholder: one with a
 * fixed file extension, the other with the app name read through PackageApplication.
 */
using jalsaTix.Resources;

namespace jalsaTix.Services.Auth.Flow;

/// <summary>
/// Windows texts for restore and unlock failures.
/// </summary>
public static class AuthPlatformText
{
    public static string InsufficientMemory() => AppResource.WindowsNotEnoughMemory;

    public static string WriteFailed() => AppResource.WindowsNoDiskSpace;

    public static string VaultUnreadable() =>
        string.Format(AppResource.WindowsVaultUnreadable, ".iazk");

    public static string DeviceKeyUnavailable() =>
        string.Format(AppResource.WindowsDeviceKeyLost, new PackageApplication().GetAppName());
}
