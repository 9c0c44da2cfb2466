/*
 * Defines the version 2 vault header model and its on-disk codec: a fixed marker line, LF, then
 * one compact JSON object. Serialize builds those bytes, and WriteAtomic writes them to a sibling
 * ".tmp" file, flushes it to disk, then swaps it into place. TryReadFile checks that the file
 * exists and how large it is before reading it, then hands the bytes to TryParse. TryParse checks
 * the bytes step by step in a fixed order and stops at the first failure, returning its specific
 * VaultHeaderError; header is non-null only when it returns true. A null policy falls back to
 * Argon2ParameterPolicy.Vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using jalsaTix.ItemDataLib.Crypto;

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>Структурированная модель Vault Header версии 2 без свойств расчетного KDF.</summary>
public sealed class VaultHeader
{
    /// <summary>
    /// The parser accepts only canonical lowercase "D" GUID text here, e.g.
    /// "3f2504e0-4f89-11d3-9a0c-0305e82c3301"; the same value in uppercase is rejected.
    /// </summary>
    public string VaultId { get; set; } = string.Empty;
    public string DekId { get; set; } = string.Empty;

    /// <summary>
    /// Because this computed property is excluded from JSON, Serialize emits exactly the eleven
    /// names in RequiredProperties; otherwise TryParse would reject its own output as
    /// UnexpectedField.
    /// </summary>
    [JsonIgnore]
    public Argon2Parameters KdfParameters => new(KdfMemoryKiB, KdfIterations, KdfParallelism);

    /// <summary>
    /// These defaults are the only Kdf and Wrap values TryParse accepts.
    /// </summary>
    public string Kdf { get; set; } = "argon2id";
    public int KdfMemoryKiB { get; set; }
    public int KdfIterations { get; set; }
    public int KdfParallelism { get; set; }
    /// <summary>
    /// Salt, Nonce, WrappedDek and Tag hold base64 text whose decoded lengths must be 16, 12, 32
    /// and 16 bytes.
    /// </summary>
    public string Salt { get; set; } = string.Empty;
    public string Wrap { get; set; } = "aes-256-gcm";
    public string Nonce { get; set; } = string.Empty;
    public string WrappedDek { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
}

/// <summary>
/// Кодек <c>vault.header</c>: фиксированный маркер строки плюс компактный JSON.
/// </summary>
public static class VaultHeaderCodec
{
    /// <summary>Маркер обязательной первой строки Vault Header v2, за которым следует LF.</summary>
    public const string MagicHeader = "iazk-vault-v2";

    /// <summary>Верхний предел размера файла Vault Header; отсечка необоснованно больших файлов до разбора.</summary>
    public const int MaxFileSizeBytes = 4096;

    /// <summary>
    /// The LF is part of the marker, so a header whose first line ends in CRLF fails with
    /// UnknownMarker.
    /// </summary>
    private static readonly byte[] MarkerWithNewline = Encoding.UTF8.GetBytes(MagicHeader + "\n");

    /// <summary>
    /// Non-indented output keeps the JSON on the single line after the marker.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    /// <summary>
    /// A closed set: a name outside it is UnexpectedField, and a missing one is MissingField; the
    /// order of names does not matter.
    /// </summary>
    private static readonly string[] RequiredProperties =
    [
        "VaultId", "DekId", "Kdf", "KdfMemoryKiB", "KdfIterations", "KdfParallelism",
        "Salt", "Wrap", "Nonce", "WrappedDek", "Tag",
    ];

    /// <summary>Сериализует header в байты формата v2: маркер, LF, JSON.</summary>
    public static byte[] Serialize(VaultHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        string json = JsonSerializer.Serialize(header, SerializerOptions);
        // No newline is appended after the JSON.
        return Encoding.UTF8.GetBytes(MagicHeader + "\n" + json);
    }

    /// <summary>Атомарно записывает header через временный файл и replace.</summary>
    public static void WriteAtomic(string path, VaultHeader header)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        byte[] content = Serialize(header);
        // The temp file sits next to the target; FileMode.Create overwrites any ".tmp" left behind
        // by an earlier write.
        string tempPath = path + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(content, 0, content.Length);
            // The content reaches the disk before the rename makes it visible under the real name.
            stream.Flush(flushToDisk: true);
        }

        // File.Replace needs an existing destination, and the null argument keeps no backup; the
        // first write uses Move instead. Exceptions from either call reach the caller.
        if (File.Exists(path)) File.Replace(tempPath, path, null);
        else File.Move(tempPath, path);
    }

    /// <summary>Читает файл <c>vault.header</c> и разбирает его по жестким правилам формата.</summary>
    public static bool TryReadFile(
        string path,
        out VaultHeader header,
        out VaultHeaderError error,
        Argon2ParameterPolicy policy = null)
    {
        // header stays null on every failure path.
        header = null;
        if (!File.Exists(path))
        {
            error = VaultHeaderError.NotFound;
            return false;
        }

        try
        {
            // Checking the size first keeps oversized files from being loaded into memory;
            // TryParse checks the length again on the bytes it gets.
            if (new FileInfo(path).Length > MaxFileSizeBytes)
            {
                error = VaultHeaderError.FileTooLarge;
                return false;
            }
        }
        catch (IOException)
        {
            error = VaultHeaderError.IoError;
            return false;
        }

        byte[] content;
        // Only IOException becomes IoError; other exceptions from the file calls propagate.
        try { content = File.ReadAllBytes(path); }
        catch (IOException)
        {
            error = VaultHeaderError.IoError;
            return false;
        }

        return TryParse(content, out header, out error, policy);
    }

    /// <summary>
    /// Разбирает байты header по жесткому порядку проверки формата: размер, маркер первой строки
    /// с LF, точный закрытый набор JSON-полей с запретом дубликатов, типы, идентификаторы,
    /// base64 и длины полей, границы и выравнивание KDF-параметров.
    /// </summary>
    public static bool TryParse(
        byte[] fileContent,
        out VaultHeader header,
        out VaultHeaderError error,
        Argon2ParameterPolicy policy = null)
    {
        header = null;
        var kdfPolicy = policy ?? Argon2ParameterPolicy.Vault;

        // A null buffer is reported as FileTooLarge as well.
        if (fileContent == null || fileContent.Length > MaxFileSizeBytes)
        {
            error = VaultHeaderError.FileTooLarge;
            return false;
        }

        // The length test comes first so the slice never runs past a buffer shorter than the
        // marker.
        if (fileContent.Length < MarkerWithNewline.Length
            || !fileContent.AsSpan(0, MarkerWithNewline.Length).SequenceEqual(MarkerWithNewline))
        {
            error = VaultHeaderError.UnknownMarker;
            return false;
        }

        JsonDocument document;
        try
        {
            // Only the bytes after the marker are parsed, with default options, so comments,
            // trailing commas and extra content after the object raise JsonException.
            document = JsonDocument.Parse(
                fileContent.AsMemory(MarkerWithNewline.Length),
                new JsonDocumentOptions());
        }
        catch (JsonException)
        {
            error = VaultHeaderError.MalformedJson;
            return false;
        }

        using (document)
        {
            // Valid JSON that is not an object, such as an array, still counts as MalformedJson.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                error = VaultHeaderError.MalformedJson;
                return false;
            }

            // The Ordinal comparer makes names case-sensitive, so "vaultId" is an unexpected
            // field.
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument keeps repeated property names, and this check turns a duplicate
                // into MalformedJson. A repeated unknown name hits UnexpectedField on its first
                // occurrence.
                if (values.ContainsKey(property.Name))
                {
                    error = VaultHeaderError.MalformedJson;
                    return false;
                }

                if (Array.IndexOf(RequiredProperties, property.Name) < 0)
                {
                    error = VaultHeaderError.UnexpectedField;
                    return false;
                }

                values[property.Name] = property.Value;
            }

            // Every stored name is known and unique, so a count of eleven means all are present;
            // for example, ten names gives MissingField.
            if (values.Count != RequiredProperties.Length)
            {
                error = VaultHeaderError.MissingField;
                return false;
            }

            // The indexers in the helpers are safe because all eleven names are present. A quoted
            // "3" for KdfIterations, or 1.5, gives WrongFieldType.
            if (!TryGetString(values, "VaultId", out string vaultId)
                || !TryGetString(values, "DekId", out string dekId)
                || !TryGetString(values, "Kdf", out string kdf)
                || !TryGetInt32(values, "KdfMemoryKiB", out int memoryKiB)
                || !TryGetInt32(values, "KdfIterations", out int iterations)
                || !TryGetInt32(values, "KdfParallelism", out int parallelism)
                || !TryGetString(values, "Salt", out string salt)
                || !TryGetString(values, "Wrap", out string wrap)
                || !TryGetString(values, "Nonce", out string nonce)
                || !TryGetString(values, "WrappedDek", out string wrappedDek)
                || !TryGetString(values, "Tag", out string tag))
            {
                error = VaultHeaderError.WrongFieldType;
                return false;
            }

            // Exact ordinal match: "Argon2id" is rejected.
            if (!string.Equals(kdf, "argon2id", StringComparison.Ordinal))
            {
                error = VaultHeaderError.UnsupportedKdf;
                return false;
            }

            if (!string.Equals(wrap, "aes-256-gcm", StringComparison.Ordinal))
            {
                error = VaultHeaderError.UnsupportedWrap;
                return false;
            }

            if (!IsCanonicalGuid(vaultId) || !IsCanonicalGuid(dekId))
            {
                error = VaultHeaderError.InvalidIdentifier;
                return false;
            }

            // An empty string decodes to zero bytes and then fails the length check below as
            // InvalidFieldLength.
            if (!TryDecodeBase64(salt, out byte[] saltBytes)
                || !TryDecodeBase64(nonce, out byte[] nonceBytes)
                || !TryDecodeBase64(wrappedDek, out byte[] wrappedDekBytes)
                || !TryDecodeBase64(tag, out byte[] tagBytes))
            {
                error = VaultHeaderError.InvalidBase64;
                return false;
            }

            if (saltBytes.Length != 16 || nonceBytes.Length != 12
                || wrappedDekBytes.Length != 32 || tagBytes.Length != 16)
            {
                error = VaultHeaderError.InvalidFieldLength;
                return false;
            }

            // Results other than these three cases fall through to building the header.
            switch (kdfPolicy.Check(new Argon2Parameters(memoryKiB, iterations, parallelism)))
            {
                case Argon2ParameterCheck.BelowMinimum:
                    error = VaultHeaderError.ParameterBelowMinimum;
                    return false;
                case Argon2ParameterCheck.AboveMaximum:
                    error = VaultHeaderError.ParameterAboveMaximum;
                    return false;
                case Argon2ParameterCheck.NotAligned:
                    error = VaultHeaderError.ParameterNotAligned;
                    return false;
            }

            // The header keeps the original base64 strings, not the decoded bytes.
            header = new VaultHeader
            {
                VaultId = vaultId,
                DekId = dekId,
                Kdf = kdf,
                KdfMemoryKiB = memoryKiB,
                KdfIterations = iterations,
                KdfParallelism = parallelism,
                Salt = salt,
                Wrap = wrap,
                Nonce = nonce,
                WrappedDek = wrappedDek,
                Tag = tag,
            };
            error = VaultHeaderError.None;
            return true;
        }
    }

    private static bool TryGetString(Dictionary<string, JsonElement> values, string name, out string value)
    {
        // On failure value is left as an empty string.
        value = string.Empty;
        var element = values[name];
        if (element.ValueKind != JsonValueKind.String) return false;
        value = element.GetString() ?? string.Empty;
        return true;
    }

    private static bool TryGetInt32(Dictionary<string, JsonElement> values, string name, out int value)
    {
        value = 0;
        var element = values[name];
        // Fails for fractions such as 1.5 and for values outside the int range, such as
        // 3000000000.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
    }

    /// <summary>
    /// The round trip through ToString("D") rejects uppercase hex, because formatting always yields
    /// lowercase.
    /// </summary>
    private static bool IsCanonicalGuid(string value)
        => Guid.TryParseExact(value, "D", out var guid)
           && string.Equals(guid.ToString("D"), value, StringComparison.Ordinal);

    /// <summary>
    /// A FormatException becomes false with an empty array.
    /// </summary>
    private static bool TryDecodeBase64(string value, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}
