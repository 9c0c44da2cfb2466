using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

using SQLite;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Строка файла зеркала: одна карточка скидки для быстрого доступа.
/// Первичный ключ <c>SortIndex</c> — позиция карточки в порядке Id.
/// </summary>
[Table("MirrorCard")]
internal sealed class DiscountCardMirrorCardRow
{
    /// <summary>Первичный ключ: позиция в порядке Id.</summary>
    [PrimaryKey]
    public int SortIndex { get; set; }

    /// <summary>Идентификатор записи — уникальный.</summary>
    [NotNull]
    [Unique]
    public string Guid { get; set; } = string.Empty;

    /// <summary>Название карточки.</summary>
    [NotNull]
    public string Text { get; set; } = string.Empty;

    /// <summary>Идентификатор организации.</summary>
    [NotNull]
    public string StoreId { get; set; } = string.Empty;

    /// <summary>Номер карты (необработанная строка без форматирования).</summary>
    [NotNull]
    public string CardNumber { get; set; } = string.Empty;

    /// <summary>Имя символики штрихкода.</summary>
    [NotNull]
    public string Symbology { get; set; } = string.Empty;

    /// <summary>Цвет фона карточки (<see cref="DiscountCard.Color"/>; необработанные 32 бита).</summary>
    [NotNull]
    public long Color { get; set; }

    /// <summary>Время изменения в тактах.</summary>
    [NotNull]
    public long DateModifyTicks { get; set; }

    /// <summary>Изображение штрихкода (<see langword="null"/> — нет).</summary>
    public byte[]? BarcodeImage { get; set; }

    /// <summary>Фотография карточки (<see langword="null"/> — нет).</summary>
    public byte[]? CardPhoto { get; set; }
}

/// <summary>
/// Строка файла зеркала: описание состояния файла (версия формата, хранилище, момент построения,
/// число карточек и отпечаток). Читается для сверки без загрузки карточек.
/// </summary>
[Table("MirrorMeta")]
internal sealed class DiscountCardMirrorMetaRow
{
    /// <summary>Первичный ключ; в файле одна строка (<c>Id</c> = 1).</summary>
    [PrimaryKey]
    public int Id { get; set; } = 1;

    /// <summary>Версия формата файла (равна <see cref="DiscountCardMirrorFile.CurrentFormatVersion"/>).</summary>
    [NotNull]
    public int FormatVersion { get; set; }

    /// <summary>Идентификатор хранилища, для которого построен файл.</summary>
    [NotNull]
    public string VaultId { get; set; } = string.Empty;

    /// <summary>Момент построения файла (такты UTC).</summary>
    [NotNull]
    public long BuiltAtUtcTicks { get; set; }

    /// <summary>Число карточек (для сверки).</summary>
    [NotNull]
    public int CardCount { get; set; }

    /// <summary>Отпечаток облика карточек (<c>DiscountCardFingerprint.Compute</c>, шестнадцатеричная запись SHA256); несовпадение с текущим — пересборка.</summary>
    [NotNull]
    public string SourceFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// Снимок базы для записи файла: строки карточек и данные мета-строки. Работа с базой
/// держится короткой — только снимок, запись файла в фоне.
/// </summary>
internal sealed class DiscountCardMirrorSnapshot
{
    /// <summary>Идентификатор хранилища.</summary>
    public required string VaultId { get; init; }

    /// <summary>Отпечаток облика карточек (<see cref="DiscountCardFingerprint.Compute"/>).</summary>
    public required string SourceFingerprint { get; init; }

    /// <summary>Момент построения файла.</summary>
    public required DateTime BuiltAtUtc { get; init; }

    /// <summary>Строки карточек в порядке Id (позиция — <c>SortIndex</c>).</summary>
    public required IReadOnlyList<DiscountCardMirrorCardRow> Cards { get; init; }
}

/// <summary>Итог чтения файла зеркала.</summary>
internal sealed class DiscountCardMirrorReadResult
{
    /// <summary>Причина непригодности файла; <c>None</c> — файл пригоден.</summary>
    public DiscountMirrorInvalidReason Reason { get; init; }

    /// <summary>Мета-строка, если её удалось прочитать.</summary>
    public DiscountCardMirrorMetaRow? Meta { get; init; }

    /// <summary>Строки карточек в порядке <c>SortIndex</c>.</summary>
    public IReadOnlyList<DiscountCardMirrorCardRow> Cards { get; init; } = Array.Empty<DiscountCardMirrorCardRow>();
}

/// <summary>
/// Построение файла зеркала (временный файл + переименование), сверка
/// (мета-строка + число карточек) и чтение строк карточек.
/// </summary>
internal static class DiscountCardMirrorFile
{
    /// <summary>Текущая версия формата файла.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Имя файла зеркала карточек скидок.</summary>
    public const string MirrorFileName = "jalsatix.dcq.mirror";

    /// <summary>Префикс имени временного файла построения.</summary>
    public const string MirrorTmpPrefix = "jalsatix.dcq.mirror.";

    /// <summary>Суффикс имени временного файла построения.</summary>
    public const string MirrorTmpSuffix = ".tmp";

    /// <summary>
    /// Построение файла: запись снимка во временный зашифрованный файл в каталоге зеркала,
    /// сверка и замена конечного файла.
    /// </summary>
    /// <param name="mirrorPath">Путь конечного файла зеркала.</param>
    /// <param name="mdk">Ключ шифрования: 32 байта.</param>
    /// <param name="snapshot">Снимок: строки в порядке Id (позиция — <c>SortIndex</c>).</param>
    /// <param name="afterRowInserted">Необязательный вызов после вставки каждой строки; обычно null.</param>
    /// <exception cref="InvalidOperationException">Сверка после построения не прошла — временный файл удалён.</exception>
    public static void Build(
        string mirrorPath,
        byte[] mdk,
        DiscountCardMirrorSnapshot snapshot,
        Action<int>? afterRowInserted = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(mirrorPath);
        ArgumentNullException.ThrowIfNull(mdk);
        // The same key length is required by Read, which reports OpenFailed instead of throwing.
        if (mdk.Length != 32)
        {
            throw new ArgumentException("MDK must be 32 bytes.", nameof(mdk));
        }

        ArgumentNullException.ThrowIfNull(snapshot);

        // A bare file name gives an empty directory, so the temporary file is created in the
        // working directory and no stale cleanup runs.
        var dir = Path.GetDirectoryName(mirrorPath) ?? string.Empty;
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Остатки прерванных построений удаляются.
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
        {
            foreach (var stale in Directory.EnumerateFiles(dir, $"{MirrorTmpPrefix}*{MirrorTmpSuffix}"))
            {
                try
                {
                    File.Delete(stale);
                }
                catch
                {
                    // остаток не удалили — не критично
                }
            }
        }

        // A unique name per build keeps concurrent or leftover builds from colliding. The pattern
        // still matches the stale-file sweep above.
        var tmpPath = Path.Combine(dir, $"{MirrorTmpPrefix}{Guid.NewGuid():N}{MirrorTmpSuffix}");
        try
        {
            // Временный файл шифруется тем же ключом и прагмами, что и хранилище.
            var opts = new SQLiteConnectionString(
                tmpPath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                storeDateTimeAsTicks: true,
                key: mdk,
                preKeyAction: UniDataStore.SetVaultCipherPragmas,
                dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff",
                storeTimeSpanAsTicks: true);

            using (var conn = new SQLiteConnection(opts))
            {
                // Журнал временного файла не нужен: при сбое файл удаляется целиком.
                conn.BusyTimeout = TimeSpan.FromSeconds(3);
                // With journaling off, a crash can leave a corrupt temporary file; this is
                // acceptable only because the temporary file never replaces the mirror without
                // passing verification.
                conn.ExecuteScalar<string>("PRAGMA journal_mode=OFF;");
                // Временные таблицы держатся в памяти, а не на диске.
                conn.ExecuteScalar<string>("PRAGMA temp_store=MEMORY;");
                conn.CreateTable<DiscountCardMirrorMetaRow>();
                conn.CreateTable<DiscountCardMirrorCardRow>();

                // Одна транзакция: в файле либо все карточки и мета-строка, либо ничего.
                // Мета-строка вставляется последней.
                conn.RunInTransaction(() =>
                {
                    for (var i = 0; i < snapshot.Cards.Count; i++)
                    {
                        var card = snapshot.Cards[i];
                        // Each row's SortIndex comes from the snapshot and is the primary key, so
                        // duplicate positions or duplicate Guids make Insert throw and abort the
                        // whole build.
                        conn.Insert(card);
                        // The callback runs inside the transaction; an exception thrown from it
                        // rolls back and deletes the temporary file.
                        afterRowInserted?.Invoke(i);
                    }

                    var meta = new DiscountCardMirrorMetaRow
                    {
                        FormatVersion = CurrentFormatVersion,
                        VaultId = snapshot.VaultId,
                        BuiltAtUtcTicks = snapshot.BuiltAtUtc.Ticks,
                        CardCount = snapshot.Cards.Count,
                        SourceFingerprint = snapshot.SourceFingerprint,
                    };
                    // The meta row is inserted after the cards, so a file with a meta row was
                    // written with its full card set.
                    conn.Insert(meta);
                });
            }

            // Сверка: повторное открытие только для чтения — мета-строка (формат,
            // VaultId, число, отпечаток) и число строк карточек.
            var verifyOpts = new SQLiteConnectionString(
                tmpPath,
                SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
                storeDateTimeAsTicks: true,
                key: mdk,
                preKeyAction: UniDataStore.SetVaultCipherPragmas,
                dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff",
                storeTimeSpanAsTicks: true);
            using (var verify = new SQLiteConnection(verifyOpts))
            {
                verify.BusyTimeout = TimeSpan.FromSeconds(3);
                verify.ExecuteScalar<string>("PRAGMA temp_store=MEMORY;");
                var verifyMeta = verify.Table<DiscountCardMirrorMetaRow>().FirstOrDefault();
                // The count is checked against both the snapshot and the stored CardCount, which
                // catches rows lost between write and reread.
                var verifyCnt = verify.ExecuteScalar<int>("SELECT COUNT(*) FROM MirrorCard;");
                if (verifyMeta is null
                    || verifyMeta.FormatVersion != CurrentFormatVersion
                    || verifyMeta.VaultId != snapshot.VaultId
                    || verifyMeta.CardCount != snapshot.Cards.Count
                    || verifyCnt != snapshot.Cards.Count
                    || verifyMeta.SourceFingerprint != snapshot.SourceFingerprint)
                {
                    throw new InvalidOperationException("Mirror verification after build failed.");
                }
            }

            // The move happens only after verification, so the live mirror is either the old one
            // or a fully checked new one.
            File.Move(tmpPath, mirrorPath, overwrite: true);
        }
        catch
        {
            try
            {
                if (File.Exists(tmpPath))
                {
                    File.Delete(tmpPath);
                }
            }
            catch
            {
                // остаток удалит следующее построение
            }

            // The rethrow keeps the original exception for the caller after cleanup.
            throw;
        }
    }

    /// <summary>
    /// Чтение файла зеркала. Порядок проверок: наличие файла, открытие и мета-строка,
    /// версия формата, <c>VaultId</c>; затем (если нужно не только мета) строки по <c>SortIndex</c>
    /// и сравнение их числа с <c>CardCount</c>.
    /// </summary>
    /// <param name="mirrorPath">Путь файла; при null или несуществующем файле — <see cref="DiscountMirrorInvalidReason.MirrorMissing"/>.</param>
    /// <param name="mdk">Ключ шифрования: 32 байта.</param>
    /// <param name="expectedVaultId">Идентификатор текущего хранилища (несовпадение — <see cref="DiscountMirrorInvalidReason.VaultIdMismatch"/>).</param>
    /// <param name="metaOnly">true — читать только мета-строку.</param>
    public static DiscountCardMirrorReadResult Read(
        string mirrorPath,
        byte[] mdk,
        string expectedVaultId,
        bool metaOnly)
    {
        if (string.IsNullOrEmpty(mirrorPath) || !File.Exists(mirrorPath))
        {
            return new DiscountCardMirrorReadResult { Reason = DiscountMirrorInvalidReason.MirrorMissing };
        }

        // A wrong key length is reported as OpenFailed, the same as a failed decryption, so
        // callers rebuild the mirror in both cases.
        if (mdk is null || mdk.Length != 32)
        {
            return new DiscountCardMirrorReadResult { Reason = DiscountMirrorInvalidReason.OpenFailed };
        }

        SQLiteConnection? conn = null;
        DiscountCardMirrorMetaRow? meta = null;
        try
        {
            var opts = new SQLiteConnectionString(
                mirrorPath,
                SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
                storeDateTimeAsTicks: true,
                key: mdk,
                preKeyAction: UniDataStore.SetVaultCipherPragmas,
                dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff",
                storeTimeSpanAsTicks: true);
            conn = new SQLiteConnection(opts);
            conn.BusyTimeout = TimeSpan.FromSeconds(3);
            conn.ExecuteScalar<string>("PRAGMA temp_store=MEMORY;");
            // A wrong key or a non-database file usually fails here, on the first read, not on
            // construction.
            meta = conn.Table<DiscountCardMirrorMetaRow>().FirstOrDefault();
        }
        catch
        {
            conn?.Dispose();
            return new DiscountCardMirrorReadResult { Reason = DiscountMirrorInvalidReason.OpenFailed };
        }

        if (meta is null)
        {
            conn.Dispose();
            return new DiscountCardMirrorReadResult { Reason = DiscountMirrorInvalidReason.MetaMissing };
        }

        if (meta.FormatVersion != CurrentFormatVersion)
        {
            conn.Dispose();
            return new DiscountCardMirrorReadResult
            {
                Reason = DiscountMirrorInvalidReason.FormatVersionMismatch,
                Meta = meta,
            };
        }

        // The comparison is ordinal, matching the exact-equality check used at build time.
        if (!string.Equals(meta.VaultId, expectedVaultId, StringComparison.Ordinal))
        {
            conn.Dispose();
            return new DiscountCardMirrorReadResult
            {
                Reason = DiscountMirrorInvalidReason.VaultIdMismatch,
                Meta = meta,
            };
        }

        if (metaOnly)
        {
            conn.Dispose();
            return new DiscountCardMirrorReadResult
            {
                Reason = DiscountMirrorInvalidReason.None,
                Meta = meta,
                Cards = Array.Empty<DiscountCardMirrorCardRow>(),
            };
        }

        // Чтение строк карточек.
        List<DiscountCardMirrorCardRow> cards;
        try
        {
            // The explicit ORDER BY restores Id order, which the fingerprint and the list composer
            // depend on.
            cards = conn.Query<DiscountCardMirrorCardRow>(
                "SELECT SortIndex, Guid, Text, StoreId, CardNumber, Symbology, Color, DateModifyTicks, "
                + "BarcodeImage, CardPhoto FROM MirrorCard ORDER BY SortIndex");
        }
        catch
        {
            conn.Dispose();
            return new DiscountCardMirrorReadResult
            {
                Reason = DiscountMirrorInvalidReason.ReadFailed,
                Meta = meta,
            };
        }
        finally
        {
            // The catch also disposes the connection, so this finally disposes it a second time on
            // the failure path.
            conn.Dispose();
        }

        // Число прочитанных строк должно совпасть с записанным в мета-строке.
        if (cards.Count != meta.CardCount)
        {
            return new DiscountCardMirrorReadResult
            {
                Reason = DiscountMirrorInvalidReason.CardCountMismatch,
                Meta = meta,
            };
        }

        return new DiscountCardMirrorReadResult
        {
            Reason = DiscountMirrorInvalidReason.None,
            Meta = meta,
            Cards = cards,
        };
    }

    /// <summary>
    /// Удаление файла зеркала и оставшихся временных файлов построения в каталоге быстрого доступа.
    /// Ошибки удаления игнорируются.
    /// </summary>
    public static void DeleteAll(string? quickAccessDirectory)
    {
        if (string.IsNullOrEmpty(quickAccessDirectory) || !Directory.Exists(quickAccessDirectory))
        {
            return;
        }

        try
        {
            var mirror = Path.Combine(quickAccessDirectory, MirrorFileName);
            if (File.Exists(mirror))
            {
                File.Delete(mirror);
            }
        }
        catch
        {
            // файл не удалён — не критично
        }

        try
        {
            // The enumeration has its own try because the directory can vanish between the
            // existence check and the listing.
            foreach (var stale in Directory.EnumerateFiles(quickAccessDirectory, $"{MirrorTmpPrefix}*{MirrorTmpSuffix}"))
            {
                try
                {
                    File.Delete(stale);
                }
                catch
                {
                    // остаток не удалён — не критично
                }
            }
        }
        catch
        {
            // перечисление не удалось — не критично
        }
    }
}

/// <summary>
/// Сопоставление строки файла зеркала с <see cref="DiscountCard"/>.
/// </summary>
internal static class DiscountCardMirrorMapper
{
    /// <summary>
    /// Строка <see cref="DiscountCardMirrorCardRow"/> из полей карточки скидки. Пустые строки
    /// заменяются пустыми строками вместо null; пустые массивы изображений хранятся как
    /// <see langword="null"/>.
    /// </summary>
    public static DiscountCardMirrorCardRow ToMirrorRow(
        int sortIndex,
        string guid,
        string text,
        string storeId,
        string cardNumber,
        string symbology,
        uint color,
        long dateModifyTicks,
        byte[]? barcodeImage,
        byte[]? cardPhoto)
    {
        return new DiscountCardMirrorCardRow
        {
            SortIndex = sortIndex,
            Guid = guid ?? string.Empty,
            Text = text ?? string.Empty,
            StoreId = storeId ?? string.Empty,
            CardNumber = cardNumber ?? string.Empty,
            Symbology = symbology ?? string.Empty,
            Color = color,
            DateModifyTicks = dateModifyTicks,
            BarcodeImage = barcodeImage is { Length: > 0 } ? barcodeImage : null,
            CardPhoto = cardPhoto is { Length: > 0 } ? cardPhoto : null,
        };
    }

    /// <summary>
    /// <see cref="DiscountCard"/> из строки файла зеркала. <c>Id</c> = 0, <c>CategoryGUID</c> =
    /// <see cref="UniDataStore.GuidCategoryDiscountCard"/>, <c>DateCreate</c> = <see cref="DateTime.MinValue"/>,
    /// <c>Note1</c> пуст, <c>Flag</c> = 0. <c>CardPhotoSource</c> — <c>"Photo"</c> при наличии фотографии,
    /// иначе <c>"None"</c>; <c>IsLocked = false</c> (назначается далее при сборке списка).
    /// </summary>
    public static DiscountCard ToDiscountCard(DiscountCardMirrorCardRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var hasPhoto = row.CardPhoto is { Length: > 0 };
        return new DiscountCard
        {
            Id = 0,
            GUID = row.Guid,
            Text = row.Text,
            StoreId = row.StoreId,
            CardNumber = row.CardNumber,
            Symbology = row.Symbology,
            Color = (uint)row.Color,
            DateModify = new DateTime(row.DateModifyTicks, DateTimeKind.Utc),
            DateCreate = DateTime.MinValue,
            CategoryGUID = UniDataStore.GuidCategoryDiscountCard,
            Note1 = string.Empty,
            Flag = 0,
            BarcodeImage = row.BarcodeImage,
            CardPhoto = row.CardPhoto,
            CardPhotoSource = hasPhoto ? "Photo" : "None",
            IsLocked = false,
        };
    }
}
