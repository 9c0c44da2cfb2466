using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using Xunit;

namespace ItemDataLib.Tests;

/// <summary>Backup, restore and sync against Debian's rclone WebDAV server.</summary>
public class WebDavTests
{
    /// <summary>
    /// Remote files live in a "jalsaTix" folder under the server root.
    /// </summary>
    private static string RemoteFile(RcloneServer server, string name) => Path.Combine(server.Root, "jalsaTix", name);

    /// <summary>
    /// Each sync uses a new WebDAVSync over the vault's own unlock context. Default options carry
    /// no remote password and no replace confirmation.
    /// </summary>
    private static Task<WebDavSyncResult> Sync(TestVault vault, WebDavSyncOptions? options = null) =>
        new WebDAVSync(vault.Store.DatabasePath, vault.Context) { DefDataStore = vault.Store }.SyncAsync(options ?? new WebDavSyncOptions());

    /// <summary>
    /// Items marked deleted are dropped and texts are sorted, so comparisons ignore order and
    /// deletions.
    /// </summary>
    private static async Task<string[]> Texts(TestVault vault) =>
        (await vault.Store.GetItemsAsync()).Where(UniDataStore.IsNotDeletedItem).Select(i => i.Text).Order().ToArray();

    [Fact]
    public async Task Backup_RestoreOnSecondDevice_ThenSyncBothWays()
    {
        using var server = new RcloneServer();
        using var a = new TestVault();
        await a.Store.SaveItemAsync(new Item { Text = "from-a", Password = "pa" });
        await server.SaveTo(a.Store);

        Assert.Equal(WebDavSyncResultKind.Completed, (await Sync(a)).Kind);
        // After the first sync the server holds both the header and the encrypted data file.
        Assert.True(File.Exists(RemoteFile(server, UniDataStore.VaultHeaderFileName)));
        Assert.True(File.Exists(RemoteFile(server, UniDataStore.VaultDataFileName)));

        using var b = new TestVault(create: false);
        var restore = new WebDavRestoreService();
        var probe = await restore.ProbeServerDetailedAsync(server.Params());
        Assert.Equal(WebDavServerProbeResult.HasV2, probe.Result);
        Assert.NotNull(probe.LastModified);
        // A wrong master password on restore must not unlock the new device's context.
        Assert.Equal(WebDavRestoreResultKind.WrongPassword,
            (await restore.RestoreFromV2Async(server.Params(), b.Dir, "not the password", b.DeviceKeys, b.Context)).Kind);
        Assert.False(b.Context.IsUnlocked);
        Assert.Equal(WebDavRestoreResultKind.Completed,
            (await restore.RestoreFromV2Async(server.Params(), b.Dir, TestVault.Password, b.DeviceKeys, b.Context)).Kind);
        // A completed restore also sets up device unlock and stores the server address in the
        // restored settings.
        Assert.True(b.Keys().IsDeviceUnlockConfigured());
        Assert.True(b.Store.ConnectDB());
        Assert.Equal(new[] { "from-a" }, await Texts(b));
        Assert.Equal(server.Address.ToString(), b.Store.GetSettingsData().WebDavHostName);

        await b.Store.SaveItemAsync(new Item { Text = "from-b" });
        // An item added on b reaches a only through the server: b pushes first, then a pulls.
        Assert.Equal(WebDavSyncResultKind.Completed, (await Sync(b)).Kind);
        Assert.Equal(WebDavSyncResultKind.Completed, (await Sync(a)).Kind);
        Assert.Equal(new[] { "from-a", "from-b" }, await Texts(a));
    }

    [Fact]
    public async Task SyncWithAnotherVaultOnServer_AsksRemotePasswordThenConfirmation()
    {
        using var server = new RcloneServer();
        using var a = new TestVault();
        await a.Store.SaveItemAsync(new Item { Text = "from-a" });
        await server.SaveTo(a.Store);
        Assert.Equal(WebDavSyncResultKind.Completed, (await Sync(a)).Kind);

        using var c = new TestVault();
        await c.Store.SaveItemAsync(new Item { Text = "from-c" });
        await server.SaveTo(c.Store);
        // Snapshot of a's header, to prove the refused syncs leave the server untouched.
        var remoteHeader = File.ReadAllBytes(RemoteFile(server, UniDataStore.VaultHeaderFileName));

        // The server holds a different vault. Sync asks for that vault's password, rejects a wrong
        // one, and wants explicit confirmation even with the right one.
        Assert.Equal(WebDavSyncResultKind.RemotePasswordRequired, (await Sync(c)).Kind);
        Assert.Equal(WebDavSyncResultKind.WrongRemotePassword, (await Sync(c, new() { RemoteVaultPassword = "wrong" })).Kind);
        Assert.Equal(WebDavSyncResultKind.ReplaceRemoteConfirmationRequired,
            (await Sync(c, new() { RemoteVaultPassword = TestVault.Password })).Kind);
        Assert.Equal(remoteHeader, File.ReadAllBytes(RemoteFile(server, UniDataStore.VaultHeaderFileName)));

        // After confirmation both vaults' items are merged, and the server header becomes c's.
        Assert.Equal(WebDavSyncResultKind.Completed,
            (await Sync(c, new() { RemoteVaultPassword = TestVault.Password, ConfirmReplaceRemoteVault = true })).Kind);
        Assert.Equal(new[] { "from-a", "from-c" }, await Texts(c));
        Assert.Equal(File.ReadAllBytes(Path.Combine(c.Dir, UniDataStore.VaultHeaderFileName)),
            File.ReadAllBytes(RemoteFile(server, UniDataStore.VaultHeaderFileName)));
    }

    /// <summary>A v1 vault as the old app wrote it: master row, then plain data and settings files.</summary>
    private static async Task<string> WriteV1Vault(RcloneServer server)
    {
        // The v1 vault is built in a temporary directory and its standard files copied to the
        // server folder. The finally block removes the temporary directory even when an assertion
        // fails.
        var remoteDir = Path.Combine(server.Root, "jalsaTix");
        Directory.CreateDirectory(remoteDir);
        var v1Dir = TestSetup.NewDir();
        try
        {
            var v1 = new UniDataStore(v1Dir);
            // The v1 master password differs from TestVault.Password.
            Assert.True(v1.SaveMasterData(new MasterData { MasterPwd = "old-v1-pass" }));
            Assert.True(v1.ConnectDB());
            await v1.SaveItemAsync(new Item { Text = "legacy" });
            v1.CloseDB();
            foreach (var name in v1.StandartNames)
                File.Copy(Path.Combine(v1Dir, name), Path.Combine(remoteDir, name));
        }
        finally
        {
            TestSetup.DeleteDir(v1Dir);
        }
        return remoteDir;
    }

    [Fact]
    public async Task SyncWithOnlyAV1VaultOnServer_MergesIt_AndReportsThePlainCopiesRemoved()
    {
        using var server = new RcloneServer();
        var remoteDir = await WriteV1Vault(server);
        using var a = new TestVault();
        await a.Store.SaveItemAsync(new Item { Text = "from-a" });
        await server.SaveTo(a.Store);

        var result = await Sync(a);
        // Completed, plaintext removal reported, and no old app version detected, compared in one
        // tuple.
        Assert.Equal((WebDavSyncResultKind.Completed, true, false),
            (result.Kind, result.RemovedPlaintextFromServer, result.OldAppVersionDetected));
        Assert.Equal(new[] { "from-a", "legacy" }, await Texts(a));
        // The plain v1 file is gone from the server after the merge.
        Assert.False(File.Exists(Path.Combine(remoteDir, "jalsatix.talvetec")));
    }

    [Fact]
    public async Task V1Backup_RestoredUnderNewMasterPassword_ServerMovedToV2()
    {
        using var server = new RcloneServer();
        var remoteDir = await WriteV1Vault(server);

        using var b = new TestVault(create: false);
        var restore = new WebDavRestoreService(kdfOptions: TestSetup.FastKdf);
        Assert.Equal(WebDavServerProbeResult.OnlyV1, await restore.ProbeServerAsync(server.Params()));
        // The v1 password is never supplied; the data is restored under a new master password.
        Assert.Equal(WebDavRestoreResultKind.Completed,
            (await restore.RestoreFromV1WithNewPasswordAsync(server.Params(), b.Dir, "New-Master-Pass-9", b.DeviceKeys, b.Context)).Kind);

        Assert.True(b.Store.ConnectDB());
        Assert.Equal(new[] { "legacy" }, await Texts(b));
        Assert.False(File.Exists(Path.Combine(remoteDir, "jalsatix.talvetec")));
        Assert.Equal(WebDavServerProbeResult.HasV2, await restore.ProbeServerAsync(server.Params()));
        // Locking and unlocking again proves the new password opens the restored header.
        b.Store.CloseDB();
        b.Context.Clear();
        Assert.Equal(PasswordUnlockResult.Success, b.Keys().UnlockWithPassword("New-Master-Pass-9"));
    }

    [Theory]
    [InlineData("empty", WebDavServerProbeResult.Empty)]
    [InlineData("wrong-credentials", WebDavServerProbeResult.Unreachable)]
    [InlineData("v1-only", WebDavServerProbeResult.OnlyV1)]
    [InlineData("broken-header", WebDavServerProbeResult.V2HeaderInvalid)]
    public async Task Probe_ClassifiesTheServer(string content, WebDavServerProbeResult expected)
    {
        using var server = new RcloneServer();
        Directory.CreateDirectory(Path.Combine(server.Root, "jalsaTix"));
        // Any file under the v1 name, whatever its bytes, makes the server OnlyV1.
        if (content == "v1-only")
            File.WriteAllBytes(RemoteFile(server, "jalsatix.talvetec"), new byte[] { 1, 2, 3 });
        if (content == "broken-header")
            File.WriteAllText(RemoteFile(server, UniDataStore.VaultHeaderFileName), "iazk-vault-v2\n{\"VaultId\":1}");

        // Rejected credentials are reported as Unreachable, the same as no server at all.
        var p = server.Params(content == "wrong-credentials" ? "bad" : RcloneServer.Pass);
        Assert.Equal(expected, await new WebDavRestoreService().ProbeServerAsync(p));
    }

    [Theory]
    [InlineData("sync-locked", "Locked")]
    [InlineData("sync-without-v2-vault", "Failed:local_vault_not_v2")]
    [InlineData("restore-over-existing-vault", "LocalVaultAlreadyExists")]
    [InlineData("restore-empty-password", "Failed:empty_master_password")]
    public async Task RefusedBeforeAnyNetworkAccess(string operation, string expected)
    {
        // Nothing listens on the discard port: any network call would fail differently.
        var nowhere = new WebDavClientParams { BaseAddress = new Uri("http://127.0.0.1:9/"), Username = "u", Password = "p" };
        // The two "without vault" cases start with no local vault, so the local check fails first.
        using var vault = new TestVault(create: operation != "sync-without-v2-vault" && operation != "restore-empty-password");
        var fresh = new UnlockContext();
        string actual;
        if (operation.StartsWith("sync"))
        {
            // A cleared context makes the sync see a locked vault.
            vault.Context.Clear();
            var r = await new WebDAVSync(vault.Dir, vault.Context) { DefDataStore = vault.Store }.SyncAsync(new WebDavSyncOptions());
            // Kind and ErrorReason are joined as "Kind:reason" so each case compares one string.
            actual = r.Kind + (r.ErrorReason is null ? "" : ":" + r.ErrorReason);
        }
        else
        {
            var password = operation == "restore-empty-password" ? "" : TestVault.Password;
            var r = await new WebDavRestoreService().RestoreFromV2Async(nowhere, vault.Dir, password, vault.DeviceKeys, fresh);
            actual = r.Kind + (r.ErrorReason is null ? "" : ":" + r.ErrorReason);
        }

        Assert.Equal(expected, actual);
        // A refused restore must never unlock the context it was given.
        Assert.False(fresh.IsUnlocked);
    }
}
