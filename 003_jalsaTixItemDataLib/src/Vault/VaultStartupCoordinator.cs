using System.IO;
using System.Threading.Tasks;

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>Режим запуска, выбранный по файлам хранилища.</summary>
public sealed record VaultStartupDecision(VaultStartupMode Mode);

/// <summary>
/// Decides how the app starts from the vault files: first run, a v1 vault (converted to v2 here
/// when possible), or a v2 vault unlocked by PIN, by the device key, or by the master password.
/// </summary>
public sealed class VaultStartupCoordinator
{
    private readonly string _vaultDirectory;
    private readonly IDeviceKeyStore _deviceKeyStore;
    private readonly UnlockContext _unlockContext;
    private readonly IVaultConversionObserver? _observer;

    public VaultStartupCoordinator(
        string dbPath,
        IDeviceKeyStore deviceKeyStore,
        UnlockContext unlockContext,
        IVaultConversionObserver? observer = null)
    {
        _vaultDirectory = dbPath;
        _deviceKeyStore = deviceKeyStore;
        _unlockContext = unlockContext;
        _observer = observer;
    }

    /// <summary>File checks only, cheap enough to decide whether to show the updating screen.</summary>
    public bool MightNeedMigration() => VaultMigrationService.IsMigrationPending(_vaultDirectory);

    public async Task<VaultStartupDecision> DetermineStartupAsync()
    {
        if (MightNeedMigration())
        {
            var result = await VaultMigrationService.MigrateAsync(
                _vaultDirectory, _deviceKeyStore, _unlockContext, observer: _observer).ConfigureAwait(false);
            switch (result.Kind)
            {
                case VaultMigrationResultKind.DeferredLowSpace:
                    return new VaultStartupDecision(VaultStartupMode.LegacyV1LowSpace);
                case VaultMigrationResultKind.Failed:
                    return new VaultStartupDecision(result.ErrorReason == VaultMigrationService.ReasonV1Unreadable
                        ? VaultStartupMode.V1StorageCorrupted
                        : VaultStartupMode.LegacyV1MigrationFailed);
                case VaultMigrationResultKind.Completed:
                    // The conversion unlocked with the stored v1 password; the user still passes
                    // the same gate as on any v2 start.
                    _unlockContext.Clear();
                    break;
            }
        }

        return await Task.Run(DecideV2).ConfigureAwait(false);
    }

    private VaultStartupDecision DecideV2()
    {
        var keys = new VaultKeyService(_vaultDirectory, _deviceKeyStore, _unlockContext);
        if (!keys.IsVaultInitialized())
            return new VaultStartupDecision(VaultStartupMode.FirstRunFork);

        // A lockout is lifted only by the master password; UnlockWithDevice refuses it as well.
        if (keys.IsPinLockedOut())
            return new VaultStartupDecision(VaultStartupMode.RequireMasterPassword);

        if (keys.IsPinConfigured())
            return new VaultStartupDecision(VaultStartupMode.UnlockPin);

        // DEC-17: with only the PIN wrap removed the device wrap is kept, and it opens the vault
        // without a prompt, as a v1 vault with its PIN turned off did.
        if (keys.IsDeviceUnlockConfigured() && keys.UnlockWithDevice())
            return new VaultStartupDecision(VaultStartupMode.Unlocked);

        return new VaultStartupDecision(VaultStartupMode.RequireMasterPassword);
    }
}
