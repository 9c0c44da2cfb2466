using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.ItemDataLib.Vault;
using System.Security.Cryptography;
using SQLite;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>
/// Outcome of probing the WebDAV root folder (<c>jalsaTix/</c>).
/// </summary>
public enum WebDavServerProbeResult
{
    /// <summary>Nothing under <c>jalsaTix/</c> or it does not exist yet.</summary>
    Empty,
    /// <summary><c>jalsaTix/jalsatix4.talvetec</c> exists.</summary>
    HasV2,
    /// <summary><c>jalsaTix/jalsatix4.talvetec</c> exists but cannot be parsed.</summary>
    V2HeaderInvalid,
    /// <summary>Only v1 files exist.</summary>
    OnlyV1,
    /// <summary>Server unreachable or authentication failed.</summary>
    Unreachable,
}

/// <summary>
/// Result of probing a single remote resource: existence, failure reason and last modification time.
/// </summary>
public sealed record RemoteResourceProbe(
    RemoteExistence Existence,
    WebDavProbeFailure Failure,
    DateTimeOffset? LastModified);

/// <summary>
/// Result of probing WebDAV root: normalized outcome plus optional cooperative-timeout reason and
/// the <see cref="RemoteResourceProbe.LastModified"/> of the observed remote file when
/// <see cref="WebDavServerProbeResult.HasV2"/> or <see cref="WebDavServerProbeResult.OnlyV1"/>.
/// </summary>
public sealed record WebDavServerProbe(
    WebDavServerProbeResult Result,
    WebDavProbeFailure Failure,
    DateTimeOffset? LastModified);

/// <summary>
/// Values entered in the WebDAV form.
/// </summary>
public sealed record WebDavFormSnapshot(
    string Host,
    string User,
    string Password);

/// <summary>
/// Instances can only be created through the static factories, which keep ErrorReason non-null only
/// for Failed.
/// </summary>
public sealed class WebDavRestoreResult
{
    private WebDavRestoreResult(WebDavRestoreResultKind kind, string? errorReason)
    {
        Kind = kind;
        ErrorReason = errorReason;
    }

    public WebDavRestoreResultKind Kind { get; }

    /// <summary>
    /// Present only when <see cref="Kind"/> is <see cref="WebDavRestoreResultKind.Failed"/>.
    /// Values are machine tokens; callers localize via <see cref="ErrorReason"/> or <see cref="Kind"/>.
    /// </summary>
    public string? ErrorReason { get; }

    public static WebDavRestoreResult Completed()
        => new(WebDavRestoreResultKind.Completed, null);

    public static WebDavRestoreResult LocalVaultAlreadyExists()
        => new(WebDavRestoreResultKind.LocalVaultAlreadyExists, null);

    public static WebDavRestoreResult WrongPassword()
        => new(WebDavRestoreResultKind.WrongPassword, null);

    public static WebDavRestoreResult Failed(string reason)
        => new(WebDavRestoreResultKind.Failed, reason);

    public static WebDavRestoreResult RemoteHeaderInvalid()
        => new(WebDavRestoreResultKind.RemoteHeaderInvalid, null);

    public static WebDavRestoreResult InsufficientMemory()
        => new(WebDavRestoreResultKind.InsufficientMemory, null);
}

/// <summary>
/// Orchestrates WebDAV restore: restores the v2 vault when <c>jalsatix4.talvetec</c> exists on the server,
/// otherwise merges the v1 files into a newly created local vault. Loading the remote header uses a
/// throwaway <see cref="UnlockContext"/>; the caller's context receives the DEK only after the remote
/// data has been verified.
/// </summary>
public sealed class WebDavRestoreService
{
    private readonly Func<WebDavClientParams, IWebDavClient> m_clientFactory;
    private readonly KdfOptions? m_kdfOptions;

    /// <param name="webDavClientFactory">
    /// Override for tests; defaults to <see cref="WebDavLiteClient"/> on the provided parameters.
    /// </param>
    /// <param name="kdfOptions">
    /// Argon2id policy for the v2 header parse and unlock and for a vault created during v1 restore.
    /// <c>null</c> = <see cref="KdfOptions.Vault"/>.
    /// </param>
    public WebDavRestoreService(
        Func<WebDavClientParams, IWebDavClient>? webDavClientFactory = null,
        KdfOptions? kdfOptions = null)
    {
        // If no factory is given, each call builds a new WebDavLiteClient from the parameters.
        // Every public method disposes the client it created.
        m_clientFactory = webDavClientFactory ?? (p => new WebDavLiteClient(p));
        // A null value is kept, not replaced. The header probe falls back to KdfOptions.Vault,
        // while VaultKeyService receives the null.
        m_kdfOptions = kdfOptions;
    }

    /// <summary>
    /// Same as <see cref="ProbeServerDetailedAsync"/> but returns only the normalized
    /// <see cref="WebDavServerProbeResult"/>.
    /// </summary>
    public async Task<WebDavServerProbeResult> ProbeServerAsync(
        WebDavClientParams webDavParams,
        CancellationToken cancellationToken = default)
    {
        var detailed = await ProbeServerDetailedAsync(webDavParams, cancellationToken)
            .ConfigureAwait(false);
        return detailed.Result;
    }

    /// <summary>
    /// Probes <c>jalsaTix/</c>. If <c>jalsatix4.talvetec</c> exists, its header is downloaded and parsed →
    /// <see cref="WebDavServerProbeResult.HasV2"/> or <see cref="WebDavServerProbeResult.V2HeaderInvalid"/>.
    /// Otherwise the v1 name <see cref="UniDataStore.StandartNames"/>[1] is probed: exists →
    /// <see cref="WebDavServerProbeResult.OnlyV1"/>, missing → <see cref="WebDavServerProbeResult.Empty"/>.
    /// </summary>
    public async Task<WebDavServerProbe> ProbeServerDetailedAsync(
        WebDavClientParams webDavParams,
        CancellationToken cancellationToken = default)
    {
        var client = m_clientFactory(webDavParams);
        try
        {
            var core = await ProbeCoreAsync(client, cancellationToken).ConfigureAwait(false);
            return core;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new WebDavServerProbe(
                WebDavServerProbeResult.Unreachable,
                WebDavProbeFailure.Cancelled,
                null);
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    private async Task<WebDavServerProbe> ProbeCoreAsync(
        IWebDavClient client,
        CancellationToken cancellationToken)
    {
        var v2Probe = await client
            .ProbeAsync(WebDavSyncHelpers.RemotePath("jalsaTix",
                "jalsatix4.talvetec"), cancellationToken)
            .ConfigureAwait(false);
        // A transport or authentication error stops the probe here. The v1 probe is not tried,
        // because an error would hide whether the v2 file exists.
        if (v2Probe.Existence == RemoteExistence.Error)
        {
            return new WebDavServerProbe(
                WebDavServerProbeResult.Unreachable,
                v2Probe.Failure,
                null);
        }

        if (v2Probe.Existence == RemoteExistence.Exists)
        {
            byte[]? header = await WebDavSyncHelpers
                .DownloadHeaderAsync(client, "jalsaTix", cancellationToken)
                .ConfigureAwait(false);
            // The resource exists but the header download failed.
            if (header is null)
            {
                return new WebDavServerProbe(
                    WebDavServerProbeResult.Unreachable,
                    WebDavProbeFailure.Unreachable,
                    null);
            }

            // Parsing uses the same KDF policy as unlocking, so a header this service rejects when
            // unlocking is also reported here as V2HeaderInvalid.
            var policy = (m_kdfOptions ?? KdfOptions.Vault).Policy;
            // Only a parse is done. Without a password this cannot tell whether the vault will
            // unlock.
            return VaultHeaderCodec.TryParse(header, out _, out _, policy)
                ? new WebDavServerProbe(WebDavServerProbeResult.HasV2, WebDavProbeFailure.None, v2Probe.LastModified)
                : new WebDavServerProbe(
                    WebDavServerProbeResult.V2HeaderInvalid, WebDavProbeFailure.None, null);
        }

        // Only StandartNames is needed here. The store is built with an empty directory just to
        // read those names.
        var v1Names = new UniDataStore(string.Empty).StandartNames;
        // Only this one v1 name is probed. Its presence is taken to mean that the v1 files exist.
        string v1FirstName = v1Names[1];
        var v1Probe = await client
            .ProbeAsync(WebDavSyncHelpers.RemotePath("jalsaTix", v1FirstName), cancellationToken)
            .ConfigureAwait(false);
        if (v1Probe.Existence == RemoteExistence.Error)
        {
            return new WebDavServerProbe(
                WebDavServerProbeResult.Unreachable,
                v1Probe.Failure,
                null);
        }

        return v1Probe.Existence == RemoteExistence.Exists
            ? new WebDavServerProbe(
                WebDavServerProbeResult.OnlyV1, WebDavProbeFailure.None, v1Probe.LastModified)
            : new WebDavServerProbe(WebDavServerProbeResult.Empty, WebDavProbeFailure.None, null);
    }

    /// <summary>
    /// V2 restore: download header and data to temp, verify the DEK and the data, copy both files into the
    /// local vault, enable device unlock, then store the WebDAV credentials in SETTINGS.
    /// If <paramref name="localVaultDirectory"/> already contains a vault (<c>jalsatix4.talvetec</c> or v1
    /// database with a configured master password), returns <see cref="WebDavRestoreResultKind.LocalVaultAlreadyExists"/>.
    /// </summary>
    public async Task<WebDavRestoreResult> RestoreFromV2Async(
        WebDavClientParams webDavParams,
        string localVaultDirectory,
        string masterPassword,
        IDeviceKeyStore deviceKeyStore,
        UnlockContext unlockContext,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceKeyStore);
        ArgumentNullException.ThrowIfNull(unlockContext);

        // This check runs before the password check and before any network access, so an existing
        // local vault is never overwritten.
        if (LocalVaultAlreadyInitialized(localVaultDirectory))
        {
            return WebDavRestoreResult.LocalVaultAlreadyExists();
        }

        if (string.IsNullOrEmpty(masterPassword))
        {
            // An empty password is rejected before any client is created, so nothing is
            // downloaded.
            return WebDavRestoreResult.Failed("empty_master_password");
        }

        var client = m_clientFactory(webDavParams);
        try
        {
            string localDir = EnsureDirectory(localVaultDirectory);
            // The temp directory sits inside the vault directory and is always deleted in the
            // inner finally, on success or failure.
            string tempDir = WebDavSyncHelpers.CreateTempDir(localDir);
            try
            {
                byte[]? headerBytes = await WebDavSyncHelpers
                    .DownloadHeaderAsync(client, "jalsaTix", cancellationToken)
                    .ConfigureAwait(false);
                // Null means the header couldn't be fetched. This is reported apart from a header
                // that was fetched but is invalid.
                if (headerBytes is null)
                {
                    return WebDavRestoreResult.Failed("remote_header_download_failed");
                }

                string headerTempPath = Path.Combine(tempDir, "jalsatix4.talvetec");
                await File.WriteAllBytesAsync(headerTempPath, headerBytes, cancellationToken).ConfigureAwait(false);

                // This is a throwaway context. The caller's unlockContext receives the DEK only at
                // the later SetDek, after the downloaded data has opened with it, so a failed
                // restore leaves the caller's context untouched.
                var probeUnlock = new UnlockContext();
                var probeKeyService = new VaultKeyService(tempDir, deviceKeyStore, probeUnlock,
                    null, m_kdfOptions);
                var unlockResult = await probeKeyService.UnlockWithPasswordAsync(masterPassword, cancellationToken)
                    .ConfigureAwait(false);
                switch (unlockResult)
                {
                    case PasswordUnlockResult.HeaderInvalid:
                        return WebDavRestoreResult.RemoteHeaderInvalid();
                    case PasswordUnlockResult.WrongPasswordOrModified:
                        return WebDavRestoreResult.WrongPassword();
                    case PasswordUnlockResult.InsufficientMemory:
                        return WebDavRestoreResult.InsufficientMemory();
                    // Every unlock result other than Success that isn't listed above collapses
                    // into one generic failure token.
                    case not PasswordUnlockResult.Success:
                        return WebDavRestoreResult.Failed("remote_unlock_failed");
                }

                byte[]? dek = probeUnlock.GetDekCopy();
                if (dek is null)
                {
                    return WebDavRestoreResult.Failed("dek_unavailable");
                }

                try
                {
                    string dataTempPath = Path.Combine(tempDir, "jalsatix5.talvetec");
                    bool downloaded = await WebDavSyncHelpers
                        .DownloadFileAsync(client, "jalsaTix",
                            "jalsatix5.talvetec", dataTempPath, cancellationToken)
                        .ConfigureAwait(false);
                    if (!downloaded)
                    {
                        return WebDavRestoreResult.Failed("remote_data_download_failed");
                    }

                    var probeStore = new UniDataStore(tempDir);
                    // The DEK is checked against the downloaded data before anything reaches the
                    // local directory. A header that unlocks but doesn't match its data returns
                    // "remote_data_inconsistent" here.
                    bool opened = probeStore.ConnectDbV2(dek);
                    // The temp store is closed whatever the result, so its file handle is released
                    // before the copy below and before the temp directory is deleted.
                    probeStore.CloseDB();
                    if (!opened)
                    {
                        return WebDavRestoreResult.Failed("remote_data_inconsistent");
                    }

                    // The data file is copied before the header, so a failure between the two
                    // copies leaves no header behind, and LocalVaultAlreadyInitialized still
                    // reports the directory as free for another attempt.
                    File.Copy(dataTempPath, Path.Combine(localVaultDirectory, "jalsatix5.talvetec"), true);
                    File.Copy(headerTempPath, Path.Combine(localVaultDirectory, "jalsatix4.talvetec"), true);

                    // SetDek receives the key before EnableDeviceUnlock and before the settings
                    // store is opened, because both work through unlockContext.
                    unlockContext.SetDek(dek);
                    var keyService = new VaultKeyService(localVaultDirectory, deviceKeyStore, unlockContext,
                        null, null);
                    keyService.EnableDeviceUnlock();

                    var localStore = new UniDataStore(localVaultDirectory) { UnlockContext = unlockContext };
                    var settings = localStore.GetSettingsData();
                    settings.WebDavHostName = webDavParams.BaseAddress.ToString();
                    settings.WebDavUserName = webDavParams.Username;
                    settings.WebDavPassword = webDavParams.Password;
                    await localStore.SaveSettingsDataAsync(settings).ConfigureAwait(false);
                    localStore.CloseDB();

                    // The device dates are written last, encrypted with the DEK. The restore
                    // reports Completed whatever TryWriteDates returns.
                    VaultDeviceMetadataStore.TryWriteDates(
                        Path.Combine(localVaultDirectory, "jalsatix6.talvetec"),
                        dek,
                        VaultDeviceDates.CreateNow());

                    return WebDavRestoreResult.Completed();
                }
                finally
                {
                    // GetDekCopy hands back a copy that this method owns, so it is wiped on every
                    // exit path, including the early failure returns after it was obtained.
                    CryptographicOperations.ZeroMemory(dek);
                }
            }
            finally
            {
                WebDavSyncHelpers.DeleteTempDir(tempDir);
            }
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Download v1 files to temp, open them with <see cref="UniDataStore"/>, merge into a new local vault,
    /// upload v2, then delete the v1 files from the server.
    /// </summary>
    public async Task<WebDavRestoreResult> RestoreFromV1WithNewPasswordAsync(
        WebDavClientParams webDavParams,
        string localVaultDirectory,
        string newMasterPassword,
        IDeviceKeyStore deviceKeyStore,
        UnlockContext unlockContext,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceKeyStore);
        ArgumentNullException.ThrowIfNull(unlockContext);

        if (LocalVaultAlreadyInitialized(localVaultDirectory))
        {
            return WebDavRestoreResult.LocalVaultAlreadyExists();
        }

        if (string.IsNullOrEmpty(newMasterPassword))
        {
            return WebDavRestoreResult.Failed("empty_master_password");
        }

        var client = m_clientFactory(webDavParams);
        try
        {
            // This store is used only for its StandartNames, which are the v1 names to download
            // and later delete.
            var naming = new UniDataStore(localVaultDirectory);
            var v1Names = naming.StandartNames;
            string localDir = EnsureDirectory(localVaultDirectory);

            string tempDirV1 = WebDavSyncHelpers.CreateTempDir(localDir);
            UniDataStore? remoteV1Store = null;
            try
            {
                remoteV1Store = await WebDavSyncHelpers
                    .DownloadAndOpenV1TempStoreAsync(client, "jalsaTix", v1Names, tempDirV1,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (remoteV1Store is null)
                {
                    return WebDavRestoreResult.Failed("remote_v1_inconsistent_or_missing");
                }

                var keyService = new VaultKeyService(localVaultDirectory, deviceKeyStore, unlockContext,
                    null, m_kdfOptions);
                var createResult = await keyService.CreateVaultAsync(newMasterPassword, cancellationToken)
                    .ConfigureAwait(false);
                switch (createResult)
                {
                    case CreateVaultResult.InsufficientMemory:
                        return WebDavRestoreResult.InsufficientMemory();
                    // Any create result other than Created or InsufficientMemory becomes a generic
                    // failure, and no merge takes place.
                    case not CreateVaultResult.Created:
                        return WebDavRestoreResult.Failed("local_vault_create_failed");
                }

                var localStore = new UniDataStore(localVaultDirectory) { UnlockContext = unlockContext };
                try
                {
                    await WebDavSyncHelpers.MergeRemoteIntoLocalAsync(localStore, remoteV1Store, cancellationToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // The remote v1 store is closed as soon as the merge ends, even if the merge
                    // throws. Setting it to null stops the outer finally from closing it a second
                    // time.
                    remoteV1Store.CloseDB();
                    remoteV1Store = null;
                }

                // Device unlock is enabled only after CreateVaultAsync has succeeded and the merge
                // has finished.
                keyService.EnableDeviceUnlock();

                var settings = localStore.GetSettingsData();
                settings.WebDavHostName = webDavParams.BaseAddress.ToString();
                settings.WebDavUserName = webDavParams.Username;
                settings.WebDavPassword = webDavParams.Password;
                await localStore.SaveSettingsDataAsync(settings).ConfigureAwait(false);
                // The local store is closed before the upload, so UploadV2Async works from the
                // files of the local vault.
                localStore.CloseDB();

                bool uploaded = await WebDavSyncHelpers
                    .UploadV2Async(client, "jalsaTix", localStore, cancellationToken)
                    .ConfigureAwait(false);
                if (!uploaded)
                {
                    // By this point the local vault already exists and holds the merged data. A
                    // retry would therefore return LocalVaultAlreadyExists.
                    return WebDavRestoreResult.Failed("upload_after_restore_failed");
                }

                // The v1 files are deleted from the server only after the v2 upload succeeded. A
                // failed upload returns before this line and leaves the v1 files on the server.
                await WebDavSyncHelpers
                    .DeleteV1FromServerAsync(client, "jalsaTix", v1Names, cancellationToken)
                    .ConfigureAwait(false);

                return WebDavRestoreResult.Completed();
            }
            finally
            {
                remoteV1Store?.CloseDB();
                WebDavSyncHelpers.DeleteTempDir(tempDirV1);
            }
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    private static string EnsureDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Whether <paramref name="directory"/> holds a vault already: v2 header or v1 database with a
    /// non-empty master password (or a v1 database that cannot be read).
    /// </summary>
    private static bool LocalVaultAlreadyInitialized(string directory)
    {
        if (File.Exists(Path.Combine(directory, "jalsatix4.talvetec")))
        {
            return true;
        }

        // Index 0 of StandartNames is the name checked locally. The server probe uses index 1.
        string dataName = new UniDataStore(directory).StandartNames[0];
        string dataPath = Path.Combine(directory, dataName);
        if (!File.Exists(dataPath))
        {
            return false;
        }

        try
        {
            using var probe = new SQLiteConnection(dataPath, SQLiteOpenFlags.ReadOnly);
            var master = probe.Table<MasterData>().FirstOrDefault();
            // A v1 database with no master row, or with an empty password, counts as a directory
            // that hasn't been set up yet.
            return !string.IsNullOrEmpty(master?.MasterPwd);
        }
        catch
        {
            // A v1 database that cannot be read counts as initialized, so the restore refuses
            // rather than risk overwriting it.
            return true;
        }
    }
}
