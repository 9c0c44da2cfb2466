/*
 * Reads discount cards from an encrypted vault database, and from an older unencrypted database,
 * and turns them into mirror rows and a fingerprint. Each public method opens its own read-only
 * connection with a 3-second busy timeout and disposes it on return. Every reader drops rows whose
 * Flag is 2 or whose DateModify is 0, reads in Id order and numbers the kept rows from 0.
 * ReadSnapshot and ReadFingerprint feed the same GUID and DateModify pairs to
 * DiscountCardFingerprint.Compute, so on unchanged data their fingerprints agree.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using SQLite;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>Read-only SQLCipher access to the vault database for mirror rebuild and fingerprint verification.</summary>
internal sealed class DiscountCardVaultReader
{
    /// <summary>
    /// Optional callback that gets each vault row's Id in ReadSnapshot, just before that row's
    /// blobs are queried; the other methods never call it.
    /// </summary>
    private readonly Action<int>? _afterRowRead;

    public DiscountCardVaultReader(Action<int>? afterRowRead = null)
    {
        _afterRowRead = afterRowRead;
    }

    public string ReadFingerprint(string vaultDataPath, byte[] dek)
    {
        ArgumentException.ThrowIfNullOrEmpty(vaultDataPath);
        ArgumentNullException.ThrowIfNull(dek);

        using var conn = new SQLiteConnection(new SQLiteConnectionString(
            vaultDataPath,
            SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
            true,
            dek,
            UniDataStore.SetVaultCipherPragmas));

        // Lets a query wait up to 3 seconds on a locked database before failing with a busy error.
        conn.BusyTimeout = TimeSpan.FromSeconds(3);
        var rows = conn.Query<VaultCardFingerprintRow>(
            "SELECT Id, GUID, DateModify, Flag FROM DiscountCard ORDER BY Id");

        // The filter runs in memory after the query, and ORDER BY Id fixes the order of the pairs;
        // a null GUID becomes an empty string, exactly as in ReadSnapshot.
        return DiscountCardFingerprint.Compute(
            from r in rows
            where r.Flag != 2 && r.DateModify != 0
            select (r.GUID ?? string.Empty, r.DateModify));
    }

    public DiscountCardMirrorSnapshot ReadSnapshot(string vaultDataPath, byte[] dek, string vaultId)
    {
        ArgumentException.ThrowIfNullOrEmpty(vaultDataPath);
        ArgumentNullException.ThrowIfNull(dek);
        ArgumentException.ThrowIfNullOrEmpty(vaultId);

        using var conn = new SQLiteConnection(new SQLiteConnectionString(
            vaultDataPath,
            SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
            true,
            dek,
            UniDataStore.SetVaultCipherPragmas));

        conn.BusyTimeout = TimeSpan.FromSeconds(3);
        // The first query leaves out the two blob columns; each kept row's blobs are fetched
        // separately in the loop below.
        var phase1 = conn.Query<VaultCardPhase1Row>(
                "SELECT Id, GUID, Text, StoreId, CardNumber, Symbology, Color, DateModify, Flag " +
                "FROM DiscountCard ORDER BY Id")
            .Where(r => r.Flag != 2 && r.DateModify != 0)
            .ToList();
        // The fingerprint comes from the same filtered rows that become cards, so
        // SourceFingerprint describes exactly these cards.
        var fingerprint = DiscountCardFingerprint.Compute(
            phase1.Select(r => (r.GUID ?? string.Empty, r.DateModify)));

        var cards = new List<DiscountCardMirrorCardRow>(phase1.Count);
        // Ordinal is the position in the filtered list, not the Id: with Ids 3, 7 and 9 where 7
        // has Flag 2, Id 3 gets 0 and Id 9 gets 1.
        for (var ordinal = 0; ordinal < phase1.Count; ordinal++)
        {
            var row = phase1[ordinal];
            _afterRowRead?.Invoke(row.Id);

            // Applies the filter again; if the row was removed or no longer matches since the
            // first query, blobs is null and the card is still added, with null images.
            var blobs = conn.Query<VaultCardBlobsRow>(
                "SELECT BarcodeImage, CardPhoto FROM DiscountCard WHERE Id = ? AND Flag != 2 AND DateModify != 0",
                row.Id).FirstOrDefault();

            byte[]? barcode = blobs?.BarcodeImage;
            byte[]? photo = blobs?.CardPhoto;

            cards.Add(DiscountCardMirrorMapper.ToMirrorRow(
                ordinal,
                row.GUID ?? string.Empty,
                row.Text,
                row.StoreId,
                row.CardNumber,
                row.Symbology,
                (uint)row.Color,
                row.DateModify,
                barcode,
                photo));
        }

        return new DiscountCardMirrorSnapshot
        {
            VaultId = vaultId,
            SourceFingerprint = fingerprint,
            BuiltAtUtc = DateTime.UtcNow,
            Cards = cards
        };
    }

    /// <summary>
    /// Reads the older database with no key and returns an empty list when the path is empty or the
    /// file does not exist; it calls no hook.
    /// </summary>
    public IReadOnlyList<DiscountCardMirrorCardRow> ReadLegacyV1(string v1DataPath)
    {
        if (string.IsNullOrEmpty(v1DataPath) || !File.Exists(v1DataPath))
            return Array.Empty<DiscountCardMirrorCardRow>();

        using var conn = new SQLiteConnection(new SQLiteConnectionString(
            v1DataPath,
            SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
            true,
            null));

        conn.BusyTimeout = TimeSpan.FromSeconds(3);
        // Keeps SQLite temporary tables and indices in memory for this connection.
        conn.ExecuteScalar<string>("PRAGMA temp_store=MEMORY;");

        // table_info returns no rows when the DiscountCard table is absent, and that case yields
        // an empty result.
        var cols = conn.Query<TableInfoRow>("PRAGMA table_info(\"DiscountCard\")");
        if (cols.Count == 0)
            return Array.Empty<DiscountCardMirrorCardRow>();

        // Compared case-insensitively, as SQLite matches column names.
        var colNames = new HashSet<string>(cols.Select(c => c.name), StringComparer.OrdinalIgnoreCase);
        var hasBarcode = colNames.Contains("BarcodeImage");
        var hasPhoto = colNames.Contains("CardPhoto");

        // A missing blob column is selected as NULL under the same name so every row type still
        // maps; for example, with no CardPhoto column the query reads ", BarcodeImage, NULL AS
        // CardPhoto".
        var sql = "SELECT Id, GUID, Text, StoreId, CardNumber, Symbology, Color, DateModify, Flag" +
                  (hasBarcode ? ", BarcodeImage" : ", NULL AS BarcodeImage") +
                  (hasPhoto ? ", CardPhoto" : ", NULL AS CardPhoto") +
                  " FROM DiscountCard ORDER BY Id";

        var rows = conn.Query<LegacyV1CardRow>(sql)
            .Where(r => r.Flag != 2 && r.DateModify != 0)
            .ToList();

        var result = new List<DiscountCardMirrorCardRow>(rows.Count);
        for (var ordinal = 0; ordinal < rows.Count; ordinal++)
        {
            var row = rows[ordinal];
            result.Add(DiscountCardMirrorMapper.ToMirrorRow(
                ordinal,
                row.GUID ?? string.Empty,
                row.Text,
                row.StoreId,
                row.CardNumber,
                row.Symbology,
                (uint)row.Color,
                row.DateModify,
                row.BarcodeImage,
                row.CardPhoto));
        }

        return result;
    }

    /// <summary>
    /// sqlite-net fills these row classes by matching property names to result column names.
    /// </summary>
    private sealed class VaultCardFingerprintRow
    {
        public int Id { get; set; }
        public string? GUID { get; set; }
        public long DateModify { get; set; }
        public int Flag { get; set; }
    }

    private sealed class VaultCardPhase1Row
    {
        public int Id { get; set; }
        public string? GUID { get; set; }
        public string? Text { get; set; }
        public string? StoreId { get; set; }
        public string? CardNumber { get; set; }
        public string? Symbology { get; set; }
        public long Color { get; set; }
        public long DateModify { get; set; }
        public int Flag { get; set; }
    }

    private sealed class VaultCardBlobsRow
    {
        public byte[]? BarcodeImage { get; set; }
        public byte[]? CardPhoto { get; set; }
    }

    private sealed class TableInfoRow
    {
        public int cid { get; set; }
        public string name { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
    }

    private sealed class LegacyV1CardRow
    {
        public int Id { get; set; }
        public string? GUID { get; set; }
        public string? Text { get; set; }
        public string? StoreId { get; set; }
        public string? CardNumber { get; set; }
        public string? Symbology { get; set; }
        public long Color { get; set; }
        public long DateModify { get; set; }
        public int Flag { get; set; }
        public byte[]? BarcodeImage { get; set; }
        public byte[]? CardPhoto { get; set; }
    }
}
