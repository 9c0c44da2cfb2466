using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using SQLite;

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>
/// Конвертация v1→v2 (V019C): открытые файлы v1 (мастер-БД, данные, настройки) копируются и
/// перешифровываются под новый DEK, рядом пишется заголовок v2 и PIN/device wrap-файлы.
/// Пройденный шаг записывается в <c>jalsatix.vault.migration_state</c>, так что оборванная
/// конвертация при следующем старте либо доводится до конца, либо начинается заново.
/// </summary>
public static class VaultMigrationService
{
    private const string StateFileName = "jalsatix.vault.migration_state";
    private const string V1MasterFileName = "jalsatix2.talvetec";
    private const string V1DataFileName = "jalsatix.talvetec";
    private const string V1SettingsFileName = "jalsatix3.talvetec";
    private const string TempSuffix = ".tmp";

    /// <summary>Reason code of a v1 vault whose files cannot be read at all.</summary>
    internal const string ReasonV1Unreadable = "v1_unreadable";

    private static readonly SemaphoreSlim s_gate = new(1, 1);
    private static readonly object s_stateLock = new();
    private static TaskCompletionSource s_idle = CreateCompleted();
    private static bool s_isRunning;

    /// <summary>Идёт ли сейчас конвертация хранилища.</summary>
    public static bool IsConversionRunning
    {
        get { lock (s_stateLock) return s_isRunning; }
    }

    /// <summary>Завершается, когда текущая конвертация (если есть) закончилась.</summary>
    public static Task WaitForConversionIdleAsync()
    {
        lock (s_stateLock) return s_idle.Task;
    }

    /// <summary>
    /// An interrupted conversion, or a v1 vault with no v2 header beside it: a v1 master file
    /// that holds a master password, or that cannot be read (the conversion reports it). The
    /// legacy store creates an empty master file when it opens; that is no vault.
    /// </summary>
    public static bool IsMigrationPending(string vaultDirectory) =>
        File.Exists(Path.Combine(vaultDirectory, StateFileName))
        || (!File.Exists(Path.Combine(vaultDirectory, UniDataStore.VaultHeaderFileName))
            && File.Exists(Path.Combine(vaultDirectory, V1MasterFileName))
            && HoldsV1Vault(vaultDirectory));

    private static bool HoldsV1Vault(string dir)
    {
        try
        {
            return !string.IsNullOrEmpty(ReadV1Data(dir).MasterPassword);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Runs the conversion on the thread pool, one at a time. On Completed the DEK stays in
    /// <paramref name="unlockContext"/> and the observer is told; on any other result the vault
    /// is left as v1.
    /// </summary>
    public static async Task<VaultMigrationResult> MigrateAsync(
        string vaultDirectory,
        IDeviceKeyStore deviceKeyStore,
        UnlockContext unlockContext,
        IFreeSpaceProvider? freeSpaceProvider = null,
        IVaultConversionObserver? observer = null)
    {
        await s_gate.WaitAsync().ConfigureAwait(false);
        lock (s_stateLock)
        {
            s_isRunning = true;
            s_idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        try
        {
            var result = await Task.Run(() =>
                Migrate(vaultDirectory, deviceKeyStore, unlockContext, freeSpaceProvider)).ConfigureAwait(false);
            if (result.Kind == VaultMigrationResultKind.Completed && observer != null && unlockContext.IsUnlocked)
            {
                try
                {
                    observer.OnConversionCompleted(unlockContext);
                }
                catch (Exception)
                {
                    // The observer's own failure does not undo a finished conversion.
                }
            }

            return result;
        }
        finally
        {
            TaskCompletionSource idle;
            lock (s_stateLock)
            {
                s_isRunning = false;
                idle = s_idle;
            }

            s_gate.Release();
            idle.TrySetResult();
        }
    }

    private static VaultMigrationResult Migrate(
        string dir,
        IDeviceKeyStore deviceKeyStore,
        UnlockContext unlockContext,
        IFreeSpaceProvider? freeSpaceProvider)
    {
        // Checked again under the gate: a conversion that ran while this one waited may have
        // finished the work.
        if (!IsMigrationPending(dir))
            return VaultMigrationResult.NothingToMigrate();

        var keys = new VaultKeyService(dir, deviceKeyStore, unlockContext);
        int? doneStep = ReadState(dir);

        V1Data v1;
        try
        {
            v1 = ReadV1Data(dir);
        }
        catch (Exception)
        {
            // Past RenameToFinal the v2 files are already complete; only the v1 leftovers remain.
            if (doneStep >= (int)VaultMigrationStep.RenameToFinal)
                return Finish(dir, keys, unlockContext, null, doneStep.Value);
            return VaultMigrationResult.Failed(ReasonV1Unreadable);
        }

        if (string.IsNullOrEmpty(v1.MasterPassword))
        {
            // A v1 master file without a password is an unfinished first run: nothing to convert.
            RollBack(dir);
            return VaultMigrationResult.NothingToMigrate();
        }

        if (doneStep >= (int)VaultMigrationStep.RenameToFinal)
            return Finish(dir, keys, unlockContext, v1, doneStep.Value);

        // Anything before RenameToFinal is thrown away and the conversion starts over from the
        // intact v1 files.
        RollBack(dir);

        long needed = FileLength(Path.Combine(dir, V1DataFileName))
            + FileLength(Path.Combine(dir, V1SettingsFileName));
        if (GetFreeBytes(dir, freeSpaceProvider) < needed * 2)
            return VaultMigrationResult.DeferredLowSpace();

        var step = VaultMigrationStep.ReadV1Data;
        try
        {
            WriteState(dir, step);

            step = VaultMigrationStep.CreateHeader;
            var created = keys.CreateVaultHeaderOnly(v1.MasterPassword);
            if (created != CreateVaultResult.Created)
                throw new InvalidOperationException(created.ToString());
            WriteState(dir, step);

            var dek = unlockContext.GetDekCopy()
                ?? throw new InvalidOperationException("DEK");
            try
            {
                step = VaultMigrationStep.CopyAndRekeyFiles;
                CopyAndRekey(Path.Combine(dir, V1DataFileName), DataTempPath(dir), dek);
                CopyAndRekey(Path.Combine(dir, V1SettingsFileName), SettingsTempPath(dir), dek);
                WriteState(dir, step);

                step = VaultMigrationStep.VerifyCopies;
                VerifyCopy(Path.Combine(dir, V1DataFileName), DataTempPath(dir), dek);
                VerifyCopy(Path.Combine(dir, V1SettingsFileName), SettingsTempPath(dir), dek);
                WriteState(dir, step);

                step = VaultMigrationStep.RenameToFinal;
                MoveIfExists(DataTempPath(dir), Path.Combine(dir, UniDataStore.VaultDataFileName));
                MoveIfExists(SettingsTempPath(dir), Path.Combine(dir, UniDataStore.VaultSettingsFileName));
                VaultDeviceMetadataStore.TryWriteDates(
                    Path.Combine(dir, UniDataStore.VaultSettingsFileName), dek, VaultDeviceDates.CreateNow());
                WriteState(dir, step);
            }
            finally
            {
                Array.Clear(dek, 0, dek.Length);
            }
        }
        catch (Exception)
        {
            RollBack(dir);
            unlockContext.Clear();
            return VaultMigrationResult.Failed(step.ToString());
        }

        return Finish(dir, keys, unlockContext, v1, (int)VaultMigrationStep.RenameToFinal);
    }

    /// <summary>
    /// Steps after RenameToFinal: wraps from the v1 PIN, then removal of the v1 files. The DEK is
    /// loaded with the v1 master password when a resumed run starts without it.
    /// </summary>
    private static VaultMigrationResult Finish(
        string dir, VaultKeyService keys, UnlockContext unlockContext, V1Data? v1, int doneStep)
    {
        if (doneStep < (int)VaultMigrationStep.CreateWraps && v1 != null)
        {
            if (!unlockContext.IsUnlocked
                && keys.UnlockWithPassword(v1.MasterPassword) != PasswordUnlockResult.Success)
                return VaultMigrationResult.Failed(VaultMigrationStep.CreateWraps.ToString());

            if (!string.IsNullOrEmpty(v1.Pin))
            {
                if (v1.IsPinEnabled)
                    keys.SetPin(v1.Pin);
                keys.EnableDeviceUnlock(v1.IsFingerEnabled);
            }

            WriteState(dir, VaultMigrationStep.CreateWraps);
        }

        foreach (var name in new[] { V1MasterFileName, V1DataFileName, V1SettingsFileName })
            DeleteWithSideFiles(Path.Combine(dir, name));
        DeleteWithSideFiles(Path.Combine(dir, StateFileName));
        return VaultMigrationResult.Completed(performedConversion: v1 != null);
    }

    private sealed class V1Data
    {
        public string MasterPassword { get; init; } = string.Empty;
        public string? Pin { get; init; }
        public bool IsPinEnabled { get; init; }
        public bool IsFingerEnabled { get; init; }
    }

    private static V1Data ReadV1Data(string dir)
    {
        string password;
        using (var master = new SQLiteConnection(Path.Combine(dir, V1MasterFileName), SQLiteOpenFlags.ReadOnly))
            password = HasTable(master, nameof(MasterData))
                ? master.Table<MasterData>().FirstOrDefault()?.MasterPwd ?? string.Empty
                : string.Empty;

        SettingsData? settings = null;
        var settingsPath = Path.Combine(dir, V1SettingsFileName);
        if (File.Exists(settingsPath))
        {
            using var db = new SQLiteConnection(settingsPath, SQLiteOpenFlags.ReadOnly);
            if (HasTable(db, nameof(SettingsData)))
                settings = db.Table<SettingsData>().FirstOrDefault();
        }

        return new V1Data
        {
            MasterPassword = password,
            Pin = settings?.PIN,
            // UniDataStore reads a missing settings row as PIN and fingerprint enabled.
            IsPinEnabled = settings?.IsEnabledPIN ?? true,
            IsFingerEnabled = settings?.IsEnabledFinger ?? true
        };
    }

    private static bool HasTable(SQLiteConnection db, string table) =>
        db.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", table) > 0;

    /// <summary>
    /// The plain v1 file is copied and encrypted in place with PRAGMA rekey under the same cipher
    /// settings UniDataStore opens v2 files with. A missing v1 file leaves no copy; ConnectDbV2
    /// then creates an empty one.
    /// </summary>
    private static void CopyAndRekey(string source, string target, byte[] dek)
    {
        if (!File.Exists(source))
            return;

        File.Copy(source, target, overwrite: true);
        using var db = new SQLiteConnection(new SQLiteConnectionString(
            target, SQLiteOpenFlags.ReadWrite, true, preKeyAction: UniDataStore.SetVaultCipherPragmas));
        db.ExecuteScalar<string>($"PRAGMA rekey = \"x'{Convert.ToHexString(dek)}'\";");
    }

    /// <summary>Every table of the v1 file must open under the DEK with the same row count.</summary>
    private static void VerifyCopy(string source, string target, byte[] dek)
    {
        if (!File.Exists(source))
            return;

        using var plain = new SQLiteConnection(source, SQLiteOpenFlags.ReadOnly);
        using var copy = new SQLiteConnection(new SQLiteConnectionString(
            target, SQLiteOpenFlags.ReadOnly, true, dek, UniDataStore.SetVaultCipherPragmas));
        var tables = plain.QueryScalars<string>(
            "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'");
        foreach (var table in tables)
        {
            var sql = $"SELECT count(*) FROM \"{table.Replace("\"", "\"\"")}\"";
            if (plain.ExecuteScalar<long>(sql) != copy.ExecuteScalar<long>(sql))
                throw new InvalidDataException(table);
        }
    }

    private static string DataTempPath(string dir) => Path.Combine(dir, UniDataStore.VaultDataFileName + TempSuffix);
    private static string SettingsTempPath(string dir) => Path.Combine(dir, UniDataStore.VaultSettingsFileName + TempSuffix);

    private static void MoveIfExists(string source, string target)
    {
        if (File.Exists(source))
            File.Move(source, target, overwrite: true);
    }

    /// <summary>Removes every v2 file a partial run may have written; the v1 files stay.</summary>
    private static void RollBack(string dir)
    {
        foreach (var name in new[]
        {
            UniDataStore.VaultHeaderFileName, UniDataStore.VaultHeaderFileName + TempSuffix,
            UniDataStore.VaultDataFileName, UniDataStore.VaultDataFileName + TempSuffix,
            UniDataStore.VaultSettingsFileName, UniDataStore.VaultSettingsFileName + TempSuffix,
            StateFileName
        })
            DeleteWithSideFiles(Path.Combine(dir, name));
    }

    private static void DeleteWithSideFiles(string path)
    {
        foreach (var p in new[] { path, path + "-journal", path + "-wal", path + "-shm" })
        {
            try
            {
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch (IOException)
            {
                // Best-effort cleanup.
            }
        }
    }

    private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static long GetFreeBytes(string dir, IFreeSpaceProvider? provider)
    {
        try
        {
            return provider?.GetAvailableFreeBytes(dir)
                ?? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace;
        }
        catch (Exception)
        {
            // Unknown free space does not block the conversion; a full disk fails a step instead.
            return long.MaxValue;
        }
    }

    private sealed class MigrationState
    {
        public int Step { get; set; }
    }

    private static int? ReadState(string dir)
    {
        try
        {
            var path = Path.Combine(dir, StateFileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<MigrationState>(File.ReadAllBytes(path))?.Step
                : null;
        }
        catch (Exception)
        {
            // An unreadable state file counts as an interruption before any finished step.
            return 0;
        }
    }

    private static void WriteState(string dir, VaultMigrationStep step)
    {
        var path = Path.Combine(dir, StateFileName);
        File.WriteAllBytes(path + TempSuffix, JsonSerializer.SerializeToUtf8Bytes(new MigrationState { Step = (int)step }));
        File.Move(path + TempSuffix, path, overwrite: true);
    }

    private static TaskCompletionSource CreateCompleted()
    {
        var tcs = new TaskCompletionSource();
        tcs.SetResult();
        return tcs;
    }
}
