/*
 * Exercises VaultMigrationService on v1 vaults that WriteV1Vault puts into a TestVault folder
 * created without a v2 vault. A successful run must leave the data, the PIN and the master
 * password usable through the v2 key service. The refused runs must leave nothing initialized or
 * unlocked. FixedFreeSpace lets a test force the low-space path without filling a disk.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using Xunit;

namespace ItemDataLib.Tests;

/// <summary>v1 -> v2 conversion at start (VaultUpdatingPage -> VaultMigrationService).</summary>
public class MigrationTests
{
    private const string V1Password = "old-v1-pass";

    private sealed class FixedFreeSpace(long bytes) : IFreeSpaceProvider
    {
        /// <summary>
        /// Ignores the path and reports the same byte count for every query.
        /// </summary>
        public long GetAvailableFreeBytes(string path) => bytes;
    }

    /// <summary>A v1 vault as the old app wrote it: plain master, data and settings files.</summary>
    private static async Task WriteV1Vault(string dir, string masterPassword)
    {
        // Unlike the store in TestVault, this one is given no UnlockContext.
        var v1 = new UniDataStore(dir);
        Assert.True(v1.SaveMasterData(new MasterData { MasterPwd = masterPassword }));
        // An empty master password stands for a first run that stopped early: only the master file
        // is written, with no database and no settings.
        if (masterPassword.Length == 0)
            return;
        Assert.True(v1.ConnectDB());
        await v1.SaveItemAsync(new Item { Text = "legacy", Password = "legacy-pass" });
        await v1.SaveSettingsDataAsync(new SettingsData { PIN = "1357", IsEnabledPIN = true });
        v1.CloseDB();
    }

    [Fact]
    public async Task V1Vault_IsConvertedUnderItsMasterPasswordAndPin()
    {
        using var vault = new TestVault(create: false);
        await WriteV1Vault(vault.Dir, V1Password);
        Assert.True(VaultMigrationService.IsMigrationPending(vault.Dir));

        // Uses the default free-space source, so the conversion goes ahead.
        var result = await VaultMigrationService.MigrateAsync(vault.Dir, vault.DeviceKeys, vault.Context);

        Assert.Equal(VaultMigrationResultKind.Completed, result.Kind);
        Assert.True(result.PerformedConversion);
        Assert.False(VaultMigrationService.IsMigrationPending(vault.Dir));
        // The v1 file named here is gone after conversion; the low-space case checks that it
        // survives a deferral.
        Assert.False(File.Exists(Path.Combine(vault.Dir, "jalsatix.talvetec")));
        Assert.True(vault.Store.ConnectDB());
        Assert.Equal("legacy-pass", Assert.Single(await vault.Store.GetItemsAsync()).Password);

        vault.Store.CloseDB();
        // Clearing the context locks the vault, so each unlock below starts from the locked state.
        // Keys() builds a fresh VaultKeyService over the same context and device keys.
        vault.Context.Clear();
        // The v1 PIN 1357 from the old settings still unlocks, so the conversion carried it into
        // the v2 keys.
        Assert.Equal(PinUnlockResult.Success, vault.Keys().UnlockWithPin("1357"));
        vault.Context.Clear();
        Assert.Equal(PasswordUnlockResult.Success, vault.Keys().UnlockWithPassword(V1Password));
    }

    [Theory]
    [InlineData("empty-folder", VaultMigrationResultKind.NothingToMigrate)]
    [InlineData("v1-first-run-unfinished", VaultMigrationResultKind.NothingToMigrate)]
    [InlineData("low-space", VaultMigrationResultKind.DeferredLowSpace)]
    public async Task Conversion_IsNotStarted(string situation, VaultMigrationResultKind expected)
    {
        using var vault = new TestVault(create: false);
        if (situation != "empty-folder")
            await WriteV1Vault(vault.Dir, situation == "low-space" ? V1Password : "");
        // Only a v1 master file that holds a master password is a vault to convert.
        Assert.Equal(situation == "low-space", VaultMigrationService.IsMigrationPending(vault.Dir));

        // Zero free bytes are reported in every row, yet the two nothing-to-migrate rows still end
        // as NothingToMigrate. Those cases are therefore decided before free space is considered.
        var result = await VaultMigrationService.MigrateAsync(vault.Dir, vault.DeviceKeys, vault.Context, new FixedFreeSpace(0));

        Assert.Equal(expected, result.Kind);
        // No row may create v2 keys or leave the shared context unlocked.
        Assert.False(vault.Keys().IsVaultInitialized());
        Assert.False(vault.Context.IsUnlocked);
        Assert.Equal(situation == "low-space", File.Exists(Path.Combine(vault.Dir, "jalsatix.talvetec")));
    }
}
