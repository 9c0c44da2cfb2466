/*
 * Bundles the vault gateway, the navigator and a sandbox flag for the auth flow, with a production
 * instance that is built lazily on VaultAuthGateway and AppAuthNavigator. VaultAuthGateway routes
 * each vault operation either to the key service, when the vault is initialized, or to legacy
 * master data and settings in the shared data store. It asks BaseViewModel for a key service on
 * each call and keeps no state of its own. Restores run inside a data-operation tracker scope.
 */
using jalsaTix.Resources;
using jalsaTix.ViewModels;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Views;

namespace jalsaTix.Services.Auth.Flow;

public sealed class AuthFlowContext
{
    /// <summary>
    /// Lazy builds the production context once, on first access to Production, and its default mode
    /// makes that creation thread-safe.
    /// </summary>
    private static readonly Lazy<AuthFlowContext> ProductionContext = new(() =>
        new AuthFlowContext(new VaultAuthGateway(), new AppAuthNavigator(), false));

    private readonly Func<Task>? m_exitSandbox;

    private AuthFlowContext(IVaultAuthGateway vault,
                            IAuthNavigator navigator,
                            bool isSandbox,
                            Func<Task>? exitSandbox = null)
    {
        Vault = vault;
        Navigator = navigator;
        IsSandbox = isSandbox;
        m_exitSandbox = exitSandbox;
    }

    public static AuthFlowContext Production => ProductionContext.Value;
    public IVaultAuthGateway Vault { get; }
    public IAuthNavigator Navigator { get; }
    public bool IsSandbox { get; }

    /// <summary>
    /// With no exit callback, as in production, a completed task is returned.
    /// </summary>
    public Task ExitSandboxAsync() => m_exitSandbox?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Passing null selects the production context.
    /// </summary>
    public static AuthFlowContext OrProduction(AuthFlowContext? context) => context ?? Production;
}

public sealed class VaultAuthGateway : IVaultAuthGateway
{
    private static VaultKeyService KeyService() => BaseViewModel.CreateSharedVaultKeyService();

    /// <summary>
    /// V2 means the key service reports an initialized vault, so legacy vaults answer false.
    /// </summary>
    public bool IsVaultV2() => KeyService().IsVaultInitialized();

    public Task<CreateVaultResult> CreateVaultAsync(string masterPassword)
        => KeyService().CreateVaultAsync(masterPassword);
    public void SaveLegacyMasterPassword(string masterPassword)
    {
        BaseViewModel.SharedDataStore.SaveMasterData(new ItemDataLib.Models.MasterData
        {
            MasterPwd = masterPassword
        });
    }

    public Task<PasswordUnlockResult> UnlockWithPasswordAsync(string masterPassword)
        => KeyService().UnlockWithPasswordAsync(masterPassword);

    public bool CheckLegacyMasterPassword(string masterPassword)
        => BaseViewModel.SharedDataStore.CheckMasterData(masterPassword);

    public PinUnlockResult UnlockWithPin(string pin) => KeyService().UnlockWithPin(pin);
    public bool CheckLegacyPin(string pin) => BaseViewModel.SharedDataStore.CheckPIN(pin);
    public int GetPinFailedAttempts() => KeyService().GetPinFailedAttempts();
    public bool IsPinLockedOut() => KeyService().IsPinLockedOut();
    public bool IsPinConfigured() => KeyService().IsPinConfigured();

    public bool IsFingerprintEnabled()
    {
        var keys = KeyService();
        // Initialized vaults read the flag from the key service, and legacy vaults read it from
        // saved settings.
        return keys.IsVaultInitialized() ? keys.IsFingerprintEnabled()
            : BaseViewModel.SharedDataStore.GetSettingsData().IsEnabledFinger;
    }

    public bool UnlockWithDevice() => KeyService().UnlockWithDevice();

    /// <summary>
    /// For an initialized vault, the PIN is set through the key service and device unlock is then
    /// updated, using the explicit choice if one was given or the no-argument overload for null.
    /// Settings are saved only when a field actually changes. For example, pinSaved false with a
    /// null fingerprint skips the save and returns false.
    /// </summary>
    public async Task<bool> SavePinAsync(string pin, bool? fingerprintEnabled)
    {
        var stores = BaseViewModel.SharedDataStore;
        var keys = KeyService();
        if (!keys.IsVaultInitialized())
            return await SaveLegacyPinAsync(pin, fingerprintEnabled);

        bool pinSaved = keys.SetPin(pin);
        if (fingerprintEnabled.HasValue)
            keys.EnableDeviceUnlock(fingerprintEnabled.Value);
        else
            keys.EnableDeviceUnlock();

        if (pinSaved || fingerprintEnabled.HasValue)
        {
            var settings = stores.GetSettingsData();
            if (pinSaved)
                settings.IsEnabledPIN = true;
            if (fingerprintEnabled.HasValue)
                settings.IsEnabledFinger = fingerprintEnabled.Value;
            await stores.SaveSettingsDataAsync(settings);
        }

        return pinSaved;
    }

    /// <summary>
    /// The legacy path stores the PIN in the settings data and always reports success.
    /// </summary>
    private static async Task<bool> SaveLegacyPinAsync(string pin, bool? fingerprintEnabled)
    {
        var stores = BaseViewModel.SharedDataStore;
        var settings = stores.GetSettingsData();
        settings.PIN = pin;
        if (fingerprintEnabled.HasValue)
            settings.IsEnabledFinger = fingerprintEnabled.Value;
        await stores.SaveSettingsDataAsync(settings);
        return true;
    }

    public async Task ResetVaultAsync()
    {
        // Disable quick access before the vault is reset.
        try
        {
            await Services.QuickAccess.DiscountQuickAccessService
                .DisableAsync(Services.QuickAccess.DiscountQuickAccessDisableReason.VaultReset);
        }
        catch (Exception)
        {
            // The reset goes on even if disabling quick access failed.
        }

        // The vault version is checked after quick access is disabled. V2 vaults reset through the
        // view model, and legacy vaults through the data store.
        if (IsVaultV2())
            await new MasterPasswordViewModel().ResetVaultV2Async();
        else
            await BaseViewModel.SharedDataStore.ResetMasterPasswordAsync();
    }

    public Task<ItemDataLib.Services.WebDavServerProbe> ProbeWebDavAsync(
        ItemDataLib.Services.WebDavClientParams p, CancellationToken ct)
        => new ItemDataLib.Services.WebDavRestoreService().ProbeServerDetailedAsync(p, ct);

    public async Task<ItemDataLib.Services.WebDavRestoreResult> RestoreFromWebDavV2Async(
        ItemDataLib.Services.WebDavClientParams p, string masterPassword)
    {
        // The tracker scope covers the whole awaited restore and is disposed when the method
        // returns or throws.
        using var operation = DataOperationTracker.Begin(DataOperationKind.Restore);
        return await new ItemDataLib.Services.WebDavRestoreService()
            .RestoreFromV2Async(p, FileDataStore.GetDatabasePath(), masterPassword,
                BaseViewModel.SharedDeviceKeyStore, BaseViewModel.SharedUnlockContext);
    }

    public async Task<ItemDataLib.Services.WebDavRestoreResult> RestoreFromWebDavV1Async(
        ItemDataLib.Services.WebDavClientParams p, string newMasterPassword)
    {
        // Uses the same tracking as the V2 restore, but restores under the supplied new master
        // password.
        using var operation = DataOperationTracker.Begin(DataOperationKind.Restore);
        return await new ItemDataLib.Services.WebDavRestoreService()
            .RestoreFromV1WithNewPasswordAsync(p, FileDataStore.GetDatabasePath(), newMasterPassword,
                BaseViewModel.SharedDeviceKeyStore, BaseViewModel.SharedUnlockContext);
    }
}
