/*
 * Drives DiscountQuickAccessManager against a TestVault and an in-memory host key store. The first
 * test follows the mirror through its life cycle: enable while unlocked, read while locked,
 * refresh after changes, then disable. The theory checks the refusals when there is no vault or it
 * is locked, and the recovery after the host key vanishes.
 */
using System.Text;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Vault;
using Xunit;

namespace ItemDataLib.Tests;

/// <summary>The discount-card quick-access mirror, readable with the host's key while the vault is locked.</summary>
public class QuickAccessTests
{
    [Fact]
    public async Task Mirror_WrittenAndReadBackLocked_FollowsChanges_RemovedOnDisable()
    {
        using var vault = new TestVault();
        // The card is saved before enabling, so the first mirror already holds one card.
        await vault.Store.SaveItemAsync(new DiscountCard { Text = "grocer", CardNumber = "4601234567890", Symbology = "EAN_13" });
        var quickDir = Path.Combine(vault.Dir, "quick");
        var mirrorPath = Path.Combine(quickDir, DiscountQuickAccessManager.MirrorFileName);
        // The manager gets the same UnlockContext as the store, so clearing it below locks both.
        var manager = new DiscountQuickAccessManager(vault.Dir, quickDir, vault.Context, new MemoryQuickAccessKeyStore());

        Assert.Equal(DiscountQuickAccessEnableResult.Enabled, await manager.EnableAsync(DiscountConsentSource.User));
        Assert.True(manager.IsFeatureEnabled());
        // The card number must not appear in the mirror's bytes, so the mirror is written
        // encrypted.
        Assert.DoesNotContain("4601234567890", Encoding.ASCII.GetString(File.ReadAllBytes(mirrorPath)));

        vault.Context.Clear();
        // Loading from the mirror works while the vault is locked, because it needs only the host
        // key.
        var locked = await manager.LoadForDisplayAsync(DiscountQuickAccessSource.Mirror);
        Assert.Equal(DiscountMirrorLoadStatus.Ready, locked.Status);
        Assert.Equal("4601234567890", Assert.Single(locked.Cards).CardNumber);
        // A refresh while locked is reported as SkippedLocked instead of failing.
        Assert.Equal(DiscountMirrorRefreshOutcome.SkippedLocked,
            await manager.RefreshAsync(DiscountMirrorRefreshMode.IfStale, DiscountMirrorRefreshReason.CardsChanged));

        // Unlocking through a fresh VaultKeyService restores the shared context, so the store can
        // read cards again.
        Assert.Equal(PasswordUnlockResult.Success, vault.Keys().UnlockWithPassword(TestVault.Password));
        await vault.Store.SaveItemAsync(new DiscountCard { Text = "pharmacy", CardNumber = "2000000000015", Symbology = "EAN_13" });
        // The new card makes the mirror stale, so IfStale rebuilds it. The next IfStale call finds
        // nothing changed and reports UpToDate, even though the reason differs.
        Assert.Equal(DiscountMirrorRefreshOutcome.Rebuilt,
            await manager.RefreshAsync(DiscountMirrorRefreshMode.IfStale, DiscountMirrorRefreshReason.CardsChanged));
        Assert.Equal(DiscountMirrorRefreshOutcome.UpToDate,
            await manager.RefreshAsync(DiscountMirrorRefreshMode.IfStale, DiscountMirrorRefreshReason.Unlock));
        Assert.Equal(2, (await manager.LoadForDisplayAsync(DiscountQuickAccessSource.Mirror)).Cards.Count);

        await manager.DisableAsync();
        // Disabling deletes the mirror file itself, not just a flag.
        Assert.False(File.Exists(mirrorPath));
        Assert.Equal(DiscountMirrorLoadStatus.Disabled, (await manager.LoadForDisplayAsync(DiscountQuickAccessSource.Mirror)).Status);
    }

    [Theory]
    [InlineData("no-vault", DiscountQuickAccessEnableResult.NoVault)]
    [InlineData("locked", DiscountQuickAccessEnableResult.VaultLocked)]
    [InlineData("key-lost", DiscountQuickAccessEnableResult.Enabled)]
    public async Task Enable_AndLoad_Rules(string situation, DiscountQuickAccessEnableResult expected)
    {
        // For the no-vault row the folder stays empty, because TestVault skips CreateVault.
        using var vault = new TestVault(create: situation != "no-vault");
        var keys = new MemoryQuickAccessKeyStore();
        var manager = new DiscountQuickAccessManager(vault.Dir, Path.Combine(vault.Dir, "quick"), vault.Context, keys);
        if (situation == "locked")
            vault.Context.Clear();

        Assert.Equal(expected, await manager.EnableAsync(DiscountConsentSource.User));
        if (situation == "key-lost")
        {
            // The host lost its key: the mirror is unavailable, and the next start's refresh rebuilds it under a new key.
            keys.DeleteKey();
            Assert.Equal(DiscountMirrorLoadStatus.Unavailable, (await manager.LoadForDisplayAsync(DiscountQuickAccessSource.Mirror)).Status);
            // A new manager is built so that nothing held by the first instance carries over.
            manager = new DiscountQuickAccessManager(vault.Dir, Path.Combine(vault.Dir, "quick"), vault.Context, keys);
            Assert.Equal(DiscountMirrorRefreshOutcome.RebuiltWithNewKey,
                await manager.RefreshAsync(DiscountMirrorRefreshMode.IfStale, DiscountMirrorRefreshReason.Unlock));
            // The status is Empty, not Ready, because this vault has no discount cards.
            Assert.Equal(DiscountMirrorLoadStatus.Empty, (await manager.LoadForDisplayAsync(DiscountQuickAccessSource.Mirror)).Status);
        }
        else
        {
            // A refused enable leaves the feature switched off.
            Assert.False(manager.IsFeatureEnabled());
        }
    }
}
