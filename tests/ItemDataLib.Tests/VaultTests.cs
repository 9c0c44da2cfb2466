using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using Xunit;

namespace ItemDataLib.Tests;

public class VaultTests
{
    /// <summary>
    /// The header file sits directly in the vault directory, so tests can read, rewrite or delete
    /// it to simulate a damaged vault.
    /// </summary>
    private static string HeaderPath(TestVault v) => Path.Combine(v.Dir, UniDataStore.VaultHeaderFileName);

    [Fact]
    public async Task CreateVault_LockAndUnlockWithMasterPassword_DataComesBack()
    {
        using var vault = new TestVault(create: false);
        Assert.False(vault.Keys().IsVaultInitialized());
        Assert.Equal(CreateVaultResult.Created, await vault.Keys().CreateVaultAsync(TestVault.Password));
        Assert.True(vault.Keys().IsVaultInitialized());
        Assert.True(vault.Store.ConnectDB());
        await vault.Store.SaveItemAsync(new Item { Text = "mail", Password = "s3cret" });

        vault.Store.CloseDB();
        // Clearing the context drops the unlocked key: until an unlock succeeds, ConnectDB must
        // refuse with Locked even though the files are intact.
        vault.Context.Clear();
        Assert.False(vault.Store.ConnectDB());
        Assert.Equal(ConnectDbResult.Locked, vault.Store.LastConnectResult);

        // A wrong password must leave the context locked, and the right password must still work
        // afterwards.
        Assert.Equal(PasswordUnlockResult.WrongPasswordOrModified, await vault.Keys().UnlockWithPasswordAsync("wrong password"));
        Assert.False(vault.Context.IsUnlocked);
        Assert.Equal(PasswordUnlockResult.Success, await vault.Keys().UnlockWithPasswordAsync(TestVault.Password));
        Assert.True(vault.Store.ConnectDB());
        Assert.Equal("s3cret", Assert.Single(await vault.Store.GetItemsAsync()).Password);
    }

    [Fact]
    public void SetPin_ThenUnlockWithPin()
    {
        using var vault = new TestVault();
        Assert.True(vault.Keys().SetPin("2468"));
        Assert.True(vault.Keys().IsPinConfigured());
        vault.Context.Clear();

        Assert.Equal(PinUnlockResult.Success, vault.Keys().UnlockWithPin("2468"));
        Assert.True(vault.Context.IsUnlocked);
    }

    [Fact]
    public void FifthWrongPin_LocksOutPinAndDevice_UntilMasterPasswordUnlock()
    {
        using var vault = new TestVault();
        var keys = vault.Keys();
        Assert.True(keys.SetPin("2468"));
        Assert.True(keys.EnableDeviceUnlock());
        vault.Context.Clear();

        // Runs MaxPinAttempts - 1 wrong PINs. With 5 attempts, as the test name assumes, attempts
        // left go 4, 3, 2, 1.
        for (var i = 1; i < VaultKeyService.MaxPinAttempts; i++)
        {
            Assert.Equal(PinUnlockResult.WrongPin, keys.UnlockWithPin("0000"));
            Assert.Equal(VaultKeyService.MaxPinAttempts - i, VaultKeyService.ComputeAttemptsLeft(keys.GetPinFailedAttempts()));
        }
        // The last allowed wrong PIN reports PinLockedOut rather than WrongPin.
        Assert.Equal(PinUnlockResult.PinLockedOut, keys.UnlockWithPin("0000"));
        Assert.True(keys.IsPinLockedOut());
        // The PIN wrap is gone: even the right PIN no longer unlocks, nor does the device key.
        Assert.Equal(PinUnlockResult.NotConfigured, keys.UnlockWithPin("2468"));
        Assert.False(keys.UnlockWithDevice());
        Assert.False(vault.Context.IsUnlocked);

        // Only a master password unlock clears the lockout, and it brings device unlock back too.
        Assert.Equal(PasswordUnlockResult.Success, keys.UnlockWithPassword(TestVault.Password));
        Assert.False(keys.IsPinLockedOut());
        vault.Context.Clear();
        Assert.True(keys.UnlockWithDevice());
    }

    [Theory]
    [InlineData("empty-password", PasswordUnlockResult.WrongPasswordOrModified)]
    [InlineData("header-id-edited", PasswordUnlockResult.WrongPasswordOrModified)]
    [InlineData("kdf-below-policy", PasswordUnlockResult.HeaderInvalid)]
    [InlineData("header-missing", PasswordUnlockResult.HeaderInvalid)]
    public void UnlockWithPassword_Refuses(string fault, PasswordUnlockResult expected)
    {
        using var vault = new TestVault();
        vault.Context.Clear();
        var password = TestVault.Password;
        // The header is read before any fault is applied, so each edit starts from the real
        // header.
        Assert.True(VaultHeaderCodec.TryReadFile(HeaderPath(vault), out var header, out _));
        switch (fault)
        {
            case "empty-password":
                password = "";
                break;
            case "header-id-edited":
                // The AAD binds the ids: an edited header fails like a wrong password.
                header.VaultId = Guid.NewGuid().ToString("D");
                VaultHeaderCodec.WriteAtomic(HeaderPath(vault), header);
                break;
            case "kdf-below-policy":
                // A KDF memory cost under the policy is refused as HeaderInvalid, not reported as
                // a wrong password.
                header.KdfMemoryKiB = 1024;
                VaultHeaderCodec.WriteAtomic(HeaderPath(vault), header);
                break;
            case "header-missing":
                File.Delete(HeaderPath(vault));
                break;
        }

        Assert.Equal(expected, vault.Keys().UnlockWithPassword(password));
        Assert.False(vault.Context.IsUnlocked);
        // VerifyMasterPassword must refuse in every fault case, not just UnlockWithPassword.
        Assert.False(vault.Keys().VerifyMasterPassword(password));
    }

    [Theory]
    [InlineData("", PinUnlockResult.WrongPin, 0, true)]            // empty PIN: no attempt counted
    [InlineData("device-key-lost", PinUnlockResult.DeviceKeyUnavailable, 0, false)] // wrap removed
    [InlineData("wrong-then-right", PinUnlockResult.Success, 0, true)] // success resets the count
    public void UnlockWithPin_Rules(string pin, PinUnlockResult expected, int failedAfter, bool pinStillConfigured)
    {
        using var vault = new TestVault();
        var keys = vault.Keys();
        Assert.True(keys.SetPin("2468"));
        vault.Context.Clear();
        // "device-key-lost" and "wrong-then-right" name scenarios; the real PIN replaces them
        // before the unlock under test.
        if (pin == "device-key-lost")
        {
            // Without the device keys the PIN cannot be checked: the result is
            // DeviceKeyUnavailable, and the PIN stops counting as configured.
            vault.DeviceKeys.DeleteAllKeys();
            pin = "2468";
        }
        else if (pin == "wrong-then-right")
        {
            Assert.Equal(PinUnlockResult.WrongPin, keys.UnlockWithPin("1111"));
            Assert.Equal(1, keys.GetPinFailedAttempts());
            pin = "2468";
        }

        Assert.Equal(expected, keys.UnlockWithPin(pin));
        Assert.Equal(failedAfter, keys.GetPinFailedAttempts());
        Assert.Equal(pinStillConfigured, keys.IsPinConfigured());
    }

    [Theory]
    [InlineData("", CreateVaultResult.WriteFailed)]
    [InlineData("second-create", CreateVaultResult.AlreadyExists)]
    public void CreateVault_Refuses(string password, CreateVaultResult expected)
    {
        // The empty-password case starts with no vault, so a refused create must leave no header
        // behind.
        using var vault = new TestVault(create: password != "");
        // Null stands for "no header file", so one comparison checks both presence and exact
        // bytes.
        var headerBefore = File.Exists(HeaderPath(vault)) ? File.ReadAllBytes(HeaderPath(vault)) : null;

        Assert.Equal(expected, vault.Keys().CreateVault(password));
        // An existing vault is never overwritten, and a refused create writes nothing.
        Assert.Equal(headerBefore, File.Exists(HeaderPath(vault)) ? File.ReadAllBytes(HeaderPath(vault)) : null);
    }
}
