/*
 * Synchronises the local vault with a WebDAV folder named jalsaTix, and takes one of two paths
 * depending on whether the local V2 header file exists. On the V2 path, SyncAsync checks the
 * unlock state and the local header, then asks the server about its V2 header and V1 file set.
 * Each combination goes to one branch, which downloads remote data into a temp directory, merges
 * it into the local store, uploads the V2 files and may delete the V1 files. Without a V2 header,
 * the legacy method merges the remote V1 set and uploads the local file set. Each upload closes
 * the shared local store first and reconnects it afterwards.
 */
using System.Collections.Generic;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>
/// Syncs the local vault with a WebDAV server. A local "jalsatix4.talvetec" file selects the V2 path;
/// without it the older V1 file-set backup is used.
/// </summary>
public class WebDAVSync
{
    WebDavClientParams m_myWebDavParams;
    /// <summary>
    /// Local database location; it opens the default store when DefDataStore is unset and is the
    /// base for every temporary download directory.
    /// </summary>
    private string DatabasePath
    {
        get;
        set;
    }
    /// <summary>
    /// Shared local store, created from DatabasePath on first use and reused; it is closed and
    /// reopened around each upload.
    /// </summary>
    public UniDataStore DefDataStore { get; set; }
    /// <summary>
    /// Unlock state of the local vault; SyncAsync reports Locked when it is null or not unlocked,
    /// and takes the DEK copy from it.
    /// </summary>
    private readonly jalsaTix.ItemDataLib.Vault.UnlockContext m_unlockContext;
    /// <summary>
    /// Optional client factory; when null, CreateClient builds a WebDavLiteClient.
    /// </summary>
    private readonly Func<WebDavClientParams, IWebDavClient> m_webDavClientFactory;
    /// <summary>
    /// KDF settings passed to the remote unlock; for header checks, null falls back to the
    /// KdfOptions.Vault policy.
    /// </summary>
    private readonly jalsaTix.ItemDataLib.Crypto.KdfOptions m_kdfOptions;

    public WebDAVSync(
        WebDavClientParams webDavParams,
        string databasePath,
        jalsaTix.ItemDataLib.Vault.UnlockContext unlockContext = null,
        Func<WebDavClientParams, IWebDavClient> webDavClientFactory = null,
        jalsaTix.ItemDataLib.Crypto.KdfOptions kdfOptions = null)
    {
        m_myWebDavParams = webDavParams;
        DatabasePath = databasePath;
        m_unlockContext = unlockContext;
        m_webDavClientFactory = webDavClientFactory;
        m_kdfOptions = kdfOptions;
    }

    /// <summary>
    /// Takes no WebDAV parameters, because both sync methods read the server address and
    /// credentials from the store's settings each time they run.
    /// </summary>
    public WebDAVSync(
        string databasePath,
        jalsaTix.ItemDataLib.Vault.UnlockContext unlockContext = null,
        Func<WebDavClientParams, IWebDavClient> webDavClientFactory = null,
        jalsaTix.ItemDataLib.Crypto.KdfOptions kdfOptions = null)
    {
        DatabasePath = databasePath;      // Путь к основной БД приложения.
        m_unlockContext = unlockContext;
        m_webDavClientFactory = webDavClientFactory;
        m_kdfOptions = kdfOptions;
    }

    private IWebDavClient CreateClient(WebDavClientParams clientParams)
    {
        return m_webDavClientFactory == null ? new WebDavLiteClient(clientParams) : m_webDavClientFactory(clientParams);
    }

    private static bool IsLocalVaultV2Present(UniDataStore dataStore)
    {
        // The presence of the V2 header file in the store's directory is the only test that picks
        // the V2 path over V1.
        return File.Exists(dataStore.GetDatabasePath("jalsatix4.talvetec"));
    }

    private static WebDavClientParams BuildClientParams(jalsaTix.ItemDataLib.Models.SettingsData settingData)
    {
        // An empty or malformed host name makes the Uri constructor throw; both sync methods call
        // this before their try block, so that exception reaches the caller.
        return new WebDavClientParams
        {
            BaseAddress = new Uri(settingData.WebDavHostName),
            Username = settingData.WebDavUserName,
            Password = settingData.WebDavPassword
        };
    }

    public async Task<bool> CreateBackupToWebDAV(CancellationToken cancellationToken = default)
    {
        // With a V2 header present, SyncAsync runs with default options. A server holding a
        // different vault then returns RemotePasswordRequired and this method returns false,
        // because only Completed counts as success.
        DefDataStore = DefDataStore ?? new UniDataStore(DatabasePath);
        if (IsLocalVaultV2Present(DefDataStore))
        {
            var result = await SyncAsync(new WebDavSyncOptions(), cancellationToken);
            return result.Kind == WebDavSyncResultKind.Completed;
        }

        return await CreateBackupToWebDAVLegacyV1Async(DefDataStore, cancellationToken);
    }

    private async Task<bool> CreateBackupToWebDAVLegacyV1Async(UniDataStore dataStore, CancellationToken cancellationToken)
    {
        var clientParams = BuildClientParams(dataStore.GetSettingsData());

        cancellationToken.ThrowIfCancellationRequested();
        var client = CreateClient(clientParams);
        try
        {
            // The V1 set is detected by its second standard file name; an Error answer ends the
            // backup with false.
            var rootExists = await client.ExistsAsync(WebDavSyncHelpers.RemotePath("jalsaTix", dataStore.StandartNames[1]), cancellationToken);
            if (rootExists == RemoteExistence.Error) { dataStore.ConnectDB(); return false; }

            var tempDir = WebDavSyncHelpers.CreateTempDir(DatabasePath);
            try
            {
                // When no remote files exist the merge is skipped and the local files are uploaded
                // as they are; a download that yields no store is skipped the same way.
                if (rootExists == RemoteExistence.Exists)
                {
                    var remoteStore = await WebDavSyncHelpers.DownloadAndOpenV1TempStoreAsync(client, "jalsaTix", dataStore.StandartNames, tempDir, cancellationToken);
                    if (remoteStore != null)
                    {
                        try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteStore, cancellationToken); }
                        finally { remoteStore.CloseDB(); }
                    }
                }
            }
            finally
            {
                WebDavSyncHelpers.DeleteTempDir(tempDir);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The local database is closed while its files are uploaded, and the finally block
            // reconnects it whether the upload returns or throws.
            dataStore.CloseDB();
            try
            {
                return await WebDavSyncHelpers.UploadFilesAsync(client, "jalsaTix", dataStore.StandartNames, dataStore, cancellationToken);
            }
            finally
            {
                dataStore.ConnectDB();
            }
        }
        catch (OperationCanceledException)
        {
            // Any failure, including cancellation, reconnects the local store and reports false
            // instead of throwing.
            dataStore.ConnectDB();
            return false;
        }
        catch (Exception)
        {
            dataStore.ConnectDB();
            return false;
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    public async Task<WebDavSyncResult> SyncAsync(
        WebDavSyncOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var dataStore = DefDataStore ?? (DefDataStore = new UniDataStore(DatabasePath));
        // The store receives this object's unlock context on every call, before any check runs, so
        // a null context is passed on as well.
        dataStore.UnlockContext = m_unlockContext;

        // Checks run in this order: missing local header file, locked vault, unreadable local
        // header; each returns its own result before any network call.
        if (!IsLocalVaultV2Present(dataStore))
            return WebDavSyncResult.Failed("local_vault_not_v2");

        if (m_unlockContext == null || !m_unlockContext.IsUnlocked)
            return WebDavSyncResult.Locked();

        var effectivePolicy = (m_kdfOptions ?? jalsaTix.ItemDataLib.Crypto.KdfOptions.Vault).Policy;
        if (!jalsaTix.ItemDataLib.Vault.VaultHeaderCodec.TryReadFile(dataStore.GetDatabasePath("jalsatix4.talvetec"), out var localHeaderChecked, out _, effectivePolicy) || localHeaderChecked == null)
            return WebDavSyncResult.LocalHeaderInvalid();

        var clientParams = BuildClientParams(dataStore.GetSettingsData());

        var client = CreateClient(clientParams);
        byte[] localDek = null;
        try
        {
            // A private copy of the DEK; the finally block zeroes it on every exit, including
            // early returns and cancellation.
            localDek = m_unlockContext.GetDekCopy();
            if (localDek == null)
                return WebDavSyncResult.Locked();

            // Any error from creating the remote folder is ignored; the existence checks below are
            // what turn an unreachable server into a failure.
            try { await client.MkColAsync("jalsaTix", cancellationToken); } catch { }
            cancellationToken.ThrowIfCancellationRequested();

            var remoteV2Existence = await client.ExistsAsync(WebDavSyncHelpers.RemotePath("jalsaTix", "jalsatix4.talvetec"), cancellationToken);
            if (remoteV2Existence == RemoteExistence.Error) return WebDavSyncResult.Failed("remote_check_failed");

            var v1Existence = await client.ExistsAsync(WebDavSyncHelpers.RemotePath("jalsaTix", dataStore.StandartNames[1]), cancellationToken);
            if (v1Existence == RemoteExistence.Error) return WebDavSyncResult.Failed("remote_check_failed");

            // Routing by remote contents: an empty server goes to EmptyServerFlowAsync and V1
            // alone to OnlyV1FlowAsync; otherwise the V2 header is downloaded and compared with
            // the local one.
            var remoteVaultExists = remoteV2Existence == RemoteExistence.Exists;
            var remoteV1Exists = v1Existence == RemoteExistence.Exists;

            if (!remoteVaultExists && !remoteV1Exists)
            {
                return await EmptyServerFlowAsync(client, dataStore, cancellationToken);
            }

            if (!remoteVaultExists)
            {
                return await OnlyV1FlowAsync(client, dataStore, cancellationToken);
            }

            var remoteHeaderBytes = await WebDavSyncHelpers.DownloadHeaderAsync(client, "jalsaTix", cancellationToken);
            if (remoteHeaderBytes == null) return WebDavSyncResult.Failed("remote_header_download_failed");
            if (!jalsaTix.ItemDataLib.Vault.VaultHeaderCodec.TryParse(remoteHeaderBytes, out var remoteHeader, out _, effectivePolicy) || remoteHeader == null)
                return WebDavSyncResult.RemoteHeaderInvalid();

            var localHeader = localHeaderChecked;
            // The same vault requires both VaultId and DekId to match; for example, equal VaultIds
            // with different DekIds go to DifferentVaultFlowAsync, which needs the remote
            // password.
            var sameVault = remoteHeader.VaultId == localHeader.VaultId && remoteHeader.DekId == localHeader.DekId;

            // The same vault with V1 files also present takes the combined branch; the same vault
            // alone merges using the local DEK.
            if (remoteV1Exists && sameVault)
            {
                return await CombinedV2AndV1FlowAsync(client, dataStore, localDek, cancellationToken);
            }

            if (sameVault)
            {
                return await SameVaultFlowAsync(client, dataStore, localDek, cancellationToken);
            }

            return await DifferentVaultFlowAsync(client, dataStore, options, remoteV1Exists, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation becomes a Failed result; other exceptions from the branches
            // propagate after the finally block runs.
            return WebDavSyncResult.Failed("cancelled");
        }
        finally
        {
            if (localDek != null) Array.Clear(localDek, 0, localDek.Length);
            (client as IDisposable)?.Dispose();
        }
    }

    // --- Ветки синхронизации ---

    private async Task<WebDavSyncResult> EmptyServerFlowAsync(IWebDavClient client, UniDataStore dataStore, CancellationToken ct)
    {
        // With nothing on the server, the local V2 files are uploaded unchanged.
        if (!await UploadV2WithReconnectAsync(client, dataStore, ct)) return WebDavSyncResult.Failed("upload_failed");
        return WebDavSyncResult.Completed(uploadedNewHeader: false, deletedV1FromServer: false);
    }

    private async Task<WebDavSyncResult> OnlyV1FlowAsync(IWebDavClient client, UniDataStore dataStore, CancellationToken ct)
    {
        // The V1 set is merged into the local store before the upload, so the uploaded V2 files
        // hold both; V1 is deleted only after the upload succeeds, and the result reports whether
        // that deletion worked.
        var tempDir = WebDavSyncHelpers.CreateTempDir(DatabasePath);
        try
        {
            var remoteStore = await WebDavSyncHelpers.DownloadAndOpenV1TempStoreAsync(client, "jalsaTix", dataStore.StandartNames, tempDir, ct);
            if (remoteStore == null) return WebDavSyncResult.Failed("remote_v1_inconsistent");
            try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteStore, ct); }
            finally { remoteStore.CloseDB(); }

            if (!await UploadV2WithReconnectAsync(client, dataStore, ct)) return WebDavSyncResult.Failed("upload_failed");
            var deleted = await WebDavSyncHelpers.DeleteV1FromServerAsync(client, "jalsaTix", dataStore.StandartNames, ct);
            return WebDavSyncResult.Completed(false, deleted);
        }
        finally { WebDavSyncHelpers.DeleteTempDir(tempDir); }
    }

    private async Task<WebDavSyncResult> SameVaultFlowAsync(IWebDavClient client, UniDataStore dataStore, byte[] localDek, CancellationToken ct)
    {
        var tempDir = WebDavSyncHelpers.CreateTempDir(DatabasePath);
        try
        {
            // The remote V2 data is opened with the local DEK, since this branch is reached only
            // when both headers carry the same DekId.
            var remoteStore = await WebDavSyncHelpers.DownloadAndOpenV2DataTempStoreAsync(client, "jalsaTix", localDek, tempDir, ct);
            if (remoteStore == null) return WebDavSyncResult.Failed("remote_v2_inconsistent");
            try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteStore, ct); }
            finally { remoteStore.CloseDB(); }

            if (!await UploadV2WithReconnectAsync(client, dataStore, ct)) return WebDavSyncResult.Failed("upload_failed");
            return WebDavSyncResult.Completed(uploadedNewHeader: false, deletedV1FromServer: false);
        }
        finally { WebDavSyncHelpers.DeleteTempDir(tempDir); }
    }

    private async Task<WebDavSyncResult> DifferentVaultFlowAsync(IWebDavClient client, UniDataStore dataStore, WebDavSyncOptions options, bool alsoMergeV1, CancellationToken ct)
    {
        // Without the remote password nothing is downloaded, and the caller gets
        // RemotePasswordRequired.
        if (string.IsNullOrEmpty(options.RemoteVaultPassword))
            return WebDavSyncResult.RemotePasswordRequired();

        var tempDir = WebDavSyncHelpers.CreateTempDir(DatabasePath);
        try
        {
            var remoteHeaderBytes = await WebDavSyncHelpers.DownloadHeaderAsync(client, "jalsaTix", ct);
            if (remoteHeaderBytes == null) return WebDavSyncResult.Failed("remote_header_download_failed");
            // The server's header is written into the temp directory under the header file name,
            // so a key service rooted there unlocks with it instead of the local header.
            await File.WriteAllBytesAsync(Path.Combine(tempDir, "jalsatix4.talvetec"), remoteHeaderBytes, ct);

            // Разблокируем верхнее хранилище ИМЕННО заголовком с сервера, чтобы забрать его DEK:
            var remoteHeaderHolder = new jalsaTix.ItemDataLib.Vault.UnlockContext();
            // A separate UnlockContext holds the remote DEK, leaving the local vault's context
            // untouched.
            var remoteKeyService = new jalsaTix.ItemDataLib.Vault.VaultKeyService(tempDir, new WebDavSyncHelpers.NullDeviceKeyStore(), remoteHeaderHolder, null, m_kdfOptions);
            var unlockResult = await remoteKeyService.UnlockWithPasswordAsync(options.RemoteVaultPassword, ct);
            // Known unlock outcomes map to their own results; any other non-success outcome
            // becomes remote_unlock_failed.
            if (unlockResult == jalsaTix.ItemDataLib.Vault.PasswordUnlockResult.WrongPasswordOrModified)
                return WebDavSyncResult.WrongRemotePassword();
            if (unlockResult == jalsaTix.ItemDataLib.Vault.PasswordUnlockResult.HeaderInvalid)
                return WebDavSyncResult.RemoteHeaderInvalid();
            if (unlockResult == jalsaTix.ItemDataLib.Vault.PasswordUnlockResult.InsufficientMemory)
                return WebDavSyncResult.InsufficientMemory();
            if (unlockResult != jalsaTix.ItemDataLib.Vault.PasswordUnlockResult.Success)
                return WebDavSyncResult.Failed("remote_unlock_failed");

            var remoteDek = remoteHeaderHolder.GetDekCopy();
            if (remoteDek == null) return WebDavSyncResult.Failed("remote_dek_unavailable");
            try
            {
                // Скачиваем и мержим верхнее хранилище.
                var remoteV2Store = await WebDavSyncHelpers.DownloadAndOpenV2DataTempStoreAsync(client, "jalsaTix", remoteDek, tempDir, ct);
                if (remoteV2Store == null) return WebDavSyncResult.Failed("remote_v2_inconsistent");
                try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteV2Store, ct); }
                finally { remoteV2Store.CloseDB(); }
            }
            finally
            {
                // The remote DEK and its context are wiped as soon as the V2 merge ends, before
                // any V1 work or upload.
                Array.Clear(remoteDek, 0, remoteDek.Length);
                remoteHeaderHolder.Clear();
            }

            // На сервере есть и V1 — мержим и его.
            if (alsoMergeV1)
            {
                var tempDirV1 = WebDavSyncHelpers.CreateTempDir(DatabasePath);
                try
                {
                    var remoteV1Store = await WebDavSyncHelpers.DownloadAndOpenV1TempStoreAsync(client, "jalsaTix", dataStore.StandartNames, tempDirV1, ct);
                    // A V1 set that yields no store is skipped here, whereas OnlyV1FlowAsync and
                    // the combined branch fail on it.
                    if (remoteV1Store != null)
                    {
                        try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteV1Store, ct); }
                        finally { remoteV1Store.CloseDB(); }
                    }
                }
                finally { WebDavSyncHelpers.DeleteTempDir(tempDirV1); }
            }

            // The confirmation check comes after the merges. Without confirmation, the local store
            // already holds the remote data, but nothing is uploaded and V1 stays on the server.
            if (!options.ConfirmReplaceRemoteVault)
                return WebDavSyncResult.ReplaceRemoteConfirmationRequired();

            if (!await UploadV2WithReconnectAsync(client, dataStore, ct)) return WebDavSyncResult.Failed("upload_failed");
            if (alsoMergeV1)
                await WebDavSyncHelpers.DeleteV1FromServerAsync(client, "jalsaTix", dataStore.StandartNames, ct);
            // The deleted flag is taken from alsoMergeV1, not from the result of the delete call.
            return WebDavSyncResult.Completed(false, alsoMergeV1);
        }
        finally { WebDavSyncHelpers.DeleteTempDir(tempDir); }
    }

    private async Task<WebDavSyncResult> CombinedV2AndV1FlowAsync(IWebDavClient client, UniDataStore dataStore, byte[] localDek, CancellationToken ct)
    {
        // Верхнее хранилище (совпадает по VaultId/DekId с локальным).
        var tempDirV2 = WebDavSyncHelpers.CreateTempDir(DatabasePath);
        // Each remote copy gets its own temp directory, which is deleted before the next download
        // begins.
        try
        {
            var remoteV2Store = await WebDavSyncHelpers.DownloadAndOpenV2DataTempStoreAsync(client, "jalsaTix", localDek, tempDirV2, ct);
            if (remoteV2Store == null) return WebDavSyncResult.Failed("remote_v2_inconsistent");
            try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteV2Store, ct); }
            finally { remoteV2Store.CloseDB(); }
        }
        finally { WebDavSyncHelpers.DeleteTempDir(tempDirV2); }

        // V1-хранилище.
        var tempDirV1 = WebDavSyncHelpers.CreateTempDir(DatabasePath);
        try
        {
            var remoteV1Store = await WebDavSyncHelpers.DownloadAndOpenV1TempStoreAsync(client, "jalsaTix", dataStore.StandartNames, tempDirV1, ct);
            // A missing V1 store fails here after the V2 merge has already been applied locally,
            // with nothing uploaded.
            if (remoteV1Store == null) return WebDavSyncResult.Failed("remote_v1_inconsistent");
            try { await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(dataStore, remoteV1Store, ct); }
            finally { remoteV1Store.CloseDB(); }
        }
        finally { WebDavSyncHelpers.DeleteTempDir(tempDirV1); }

        // The V1 files are deleted after a successful upload, and the result always reports them
        // as deleted.
        if (!await UploadV2WithReconnectAsync(client, dataStore, ct)) return WebDavSyncResult.Failed("upload_failed");
        await WebDavSyncHelpers.DeleteV1FromServerAsync(client, "jalsaTix", dataStore.StandartNames, ct);
        return WebDavSyncResult.Completed(false, true);
    }

    private static async Task<bool> UploadV2WithReconnectAsync(IWebDavClient client, UniDataStore dataStore, CancellationToken ct)
    {
        // Closing the store before the upload and reconnecting it in finally keeps the shared
        // store usable after a failed or cancelled upload.
        dataStore.CloseDB();
        try { return await WebDavSyncHelpers.UploadV2Async(client, "jalsaTix", dataStore, ct); }
        finally { dataStore.ConnectDB(); }
    }

    private static void DeleteBackupFiles(List<string> backupNames)
    {
        foreach (var name in backupNames)
        {
            try { if (File.Exists(name)) File.Delete(name); } catch { /* last-resort */ }
        }
    }
}
