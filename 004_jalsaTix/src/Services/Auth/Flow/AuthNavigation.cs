/*
 * Defines the two seams of the vault authentication flow. IVaultAuthGateway covers vault creation,
 * unlock by password, PIN or device, PIN setup, reset, and WebDAV probe and restore.
 * IAuthNavigator moves between the screens of the flow. MasterUnlockReason names the cause passed
 * to ShowMasterPasswordUnlockAsync.
 */
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.ItemDataLib.Services;
using Microsoft.Maui.Controls;
using jalsaTix.Views;

namespace jalsaTix.Services.Auth.Flow;

/// <summary>
/// Legacy members sit beside their counterparts: CheckLegacyMasterPassword beside
/// UnlockWithPasswordAsync, CheckLegacyPin beside UnlockWithPin, and a V1 restore beside the V2
/// one, alongside IsVaultV2.
/// </summary>
public interface IVaultAuthGateway
{
    bool IsVaultV2();
    Task<CreateVaultResult> CreateVaultAsync(string masterPassword);
    void SaveLegacyMasterPassword(string masterPassword);
    Task<PasswordUnlockResult> UnlockWithPasswordAsync(string masterPassword);
    bool CheckLegacyMasterPassword(string masterPassword);
    PinUnlockResult UnlockWithPin(string pin);
    bool CheckLegacyPin(string pin);
    int GetPinFailedAttempts();
    bool IsPinLockedOut();
    bool IsPinConfigured();
    bool IsFingerprintEnabled();
    bool UnlockWithDevice();
    /// <summary>
    /// fingerprintEnabled is nullable, so callers may pass null as well as true or false.
    /// </summary>
    Task<bool> SavePinAsync(string pin, bool? fingerprintEnabled);
    Task ResetVaultAsync();
    /// <summary>
    /// Only the probe accepts a CancellationToken; neither restore method does.
    /// </summary>
    Task<WebDavServerProbe> ProbeWebDavAsync(
        WebDavClientParams p,
        System.Threading.CancellationToken ct);
    /// <summary>
    /// The V2 restore takes the existing master password, while the V1 restore takes a new one.
    /// </summary>
    Task<WebDavRestoreResult> RestoreFromWebDavV2Async(
        WebDavClientParams p,
        string masterPassword);

    Task<WebDavRestoreResult> RestoreFromWebDavV1Async(
        WebDavClientParams p,
        string newMasterPassword);
}

public interface IAuthNavigator
{
    Task ShowMasterPasswordCreateAsync();
    Task ShowWebDavRestoreAsync(Page from);
    Task CompleteMasterPasswordAsync(Page page);
    Task ReturnToFirstRunAsync(Page page);
    Task ShowPinSetupAfterRestoreAsync();
    Task ShowPinSetupAfterMasterPasswordAsync(Page from, bool isRootFlow, ShowedPage showedPage);
    Task CompletePinSetupAsync(Page page, PinSetupContext context);
    Task CancelPinSetupAsync(Page page);
    Task ShowUnlockedAsync(ShowedPage showedPage);
    Task ShowMasterPasswordUnlockAsync(
        Page from,
        MasterUnlockReason reason,
        ShowedPage showedPage,
        bool returnToQuickAccess);
    Task ShowVaultResetAsync(Page from);
    Task AfterVaultResetAsync();
    Task ReturnToQuickAccessAsync();
    /// <summary>
    /// ExitApp is the only synchronous member of the navigator.
    /// </summary>
    void ExitApp();
}

public enum MasterUnlockReason
{
    Voluntary,
    PinLockedOut,
    DeviceKeyUnavailable,
    PinNotConfigured
}
