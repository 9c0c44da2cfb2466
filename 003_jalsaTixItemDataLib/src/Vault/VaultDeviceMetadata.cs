/*
 * Keeps two UTC timestamps as a single row (Id 1) in a SQLite settings database whose connection
 * is opened with the given DEK as its key. TryWriteDates opens the database for writing, creating
 * the file if needed, ensures the table exists and upserts the row. TryReadDates opens the file
 * read-only, looks up row 1 and rebuilds the DateTime values with Kind set to Utc. Both methods
 * swallow every exception after argument checks, so a wrong key, a locked file or a missing row
 * all surface as false or null.
 */
using System;
using System.IO;
using jalsaTix.ItemDataLib.Services;
using SQLite;

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>Даты устройства, хранимые в зашифрованной базе настроек.</summary>
public sealed record VaultDeviceDates(DateTime CreatedAtUtc, DateTime PasswordChangedAtUtc)
{
    /// <summary>Возвращает даты устройства, равные текущему времени UTC.</summary>
    public static VaultDeviceDates CreateNow()
    {
        // The clock is read once, so both dates are exactly equal, not a few ticks apart.
        var now = DateTime.UtcNow;
        return new(now, now);
    }
}

/// <summary>Строка таблицы <c>VaultDeviceMetadata</c>; всегда одна строка с фиксированным идентификатором.</summary>
[Table("VaultDeviceMetadata")]
public sealed class VaultDeviceMetadataRecord
{
    /// <summary>
    /// Both the writer and the reader use key 1, so the table holds at most one row.
    /// </summary>
    [PrimaryKey]
    public int Id { get; set; } = 1;

    /// <summary>
    /// Ticks are stored as given, without converting the DateTime kind, and the reader labels them
    /// Utc.
    /// </summary>
    [NotNull]
    public long CreatedAtUtcTicks { get; set; }

    [NotNull]
    public long PasswordChangedAtUtcTicks { get; set; }
}

/// <summary>
/// Метаданные устройства, хранимые в базе, зашифрованной переданным DEK.
/// </summary>
public static class VaultDeviceMetadataStore
{
    /// <summary>Перезаписывает метаданные устройства в зашифрованной базе.</summary>
    public static bool TryWriteDates(string settingsFilePath, byte[] dek, VaultDeviceDates dates)
    {
        // The argument checks sit outside the try, so bad arguments throw instead of returning
        // false.
        ArgumentException.ThrowIfNullOrEmpty(settingsFilePath);
        ArgumentNullException.ThrowIfNull(dek);
        ArgumentNullException.ThrowIfNull(dates);

        try
        {
            // The Create flag makes the first write create the settings file when it does not
            // exist yet.
            using var connection = new SQLiteConnection(
                new SQLiteConnectionString(
                    settingsFilePath,
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                    storeDateTimeAsTicks: true,
                    key: dek,
                    preKeyAction: UniDataStore.SetVaultCipherPragmas,
                    postKeyAction: null,
                    vfsName: null,
                    storeTimeSpanAsTicks: true));

            // Creates the table when it is absent, so writing to a fresh database works without a
            // separate setup step.
            connection.CreateTable<VaultDeviceMetadataRecord>();
            // Replaces the existing row with Id 1 instead of adding a second one.
            connection.InsertOrReplace(new VaultDeviceMetadataRecord
            {
                Id = 1,
                CreatedAtUtcTicks = dates.CreatedAtUtc.Ticks,
                PasswordChangedAtUtcTicks = dates.PasswordChangedAtUtc.Ticks,
            });
            return true;
        }
        catch (Exception)
        {
            // Any failure to open, key, create or write is reported only as false, with the cause
            // discarded.
            return false;
        }
    }

    /// <summary>
    /// Пытается прочитать метаданные устройства из зашифрованной базы.
    /// Отсутствующий файл и ошибки чтения намеренно обрабатываются как неизвестные даты.
    /// </summary>
    public static VaultDeviceDates TryReadDates(string settingsFilePath, byte[] dek)
    {
        ArgumentException.ThrowIfNullOrEmpty(settingsFilePath);
        ArgumentNullException.ThrowIfNull(dek);
        // A missing file returns null before any connection is made, because the read-only open
        // cannot create it.
        if (!File.Exists(settingsFilePath)) return null;

        try
        {
            using var connection = new SQLiteConnection(
                new SQLiteConnectionString(
                    settingsFilePath,
                    SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
                    storeDateTimeAsTicks: true,
                    key: dek,
                    preKeyAction: UniDataStore.SetVaultCipherPragmas,
                    postKeyAction: null,
                    vfsName: null,
                    storeTimeSpanAsTicks: true));

            // Find looks up the primary key and yields null when the row was never written.
            var record = connection.Find<VaultDeviceMetadataRecord>(1);
            if (record == null) return null;
            return new(
                new DateTime(record.CreatedAtUtcTicks, DateTimeKind.Utc),
                new DateTime(record.PasswordChangedAtUtcTicks, DateTimeKind.Utc));
        }
        catch (Exception)
        {
            // Read errors, including a wrong DEK, give the same null as a missing file or row.
            return null;
        }
    }
}
