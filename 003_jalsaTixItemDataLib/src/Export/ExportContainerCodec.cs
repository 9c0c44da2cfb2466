/*
 * Reads and writes export files in two forms: plain UTF-8 JSON of the container, and an encrypted
 * form that wraps that same JSON. Encrypt serializes the container through SerializeDecrypted,
 * derives a key with Argon2id and seals the bytes with AES-GCM. TryDecrypt runs the steps
 * backwards and hands the decrypted bytes to TryParseDecrypted, so both forms pass through one
 * header and content check. Keys, password bytes and plaintext buffers are zeroed in finally
 * blocks on every exit path.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using jalsaTix.ItemDataLib.Crypto;

namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// Файлы экспорта. Открытый (.json) — JSON контейнера в UTF-8. Зашифрованный (.iazk) —
/// строка-маркер <c>iazk-export-v1</c>, LF и JSON-конверт: параметры Argon2id экспорта
/// (<see cref="KdfOptions.Export"/>), соль, nonce, тег и шифртекст AES-256-GCM открытого
/// JSON; AAD — <see cref="CanonicalAad.ForExport"/>, как у заголовка vault.
/// </summary>
public static class ExportContainerCodec
{
    /// <summary>
    /// Written followed by a single LF; TryDecrypt accepts only this exact byte prefix.
    /// </summary>
    public const string EncryptedMarker = "iazk-export-v1";
    /// <summary>
    /// Prefix shared by every marker version; IsEncryptedExportFile compares against it.
    /// </summary>
    private const string MarkerFamily = "iazk-export-";
    private const string KdfName = "argon2id";
    private const string CipherName = "aes-256-gcm";
    /// <summary>
    /// 16-byte salt, 12-byte nonce and 16-byte tag; TryDecrypt rejects decoded values of any other
    /// length.
    /// </summary>
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    /// <summary>
    /// 32 bytes gives an AES-256 key.
    /// </summary>
    private const int KeyLength = 32;

    /// <summary>
    /// Stored as bytes so files are recognised by a raw prefix comparison before any JSON is
    /// parsed.
    /// </summary>
    private static readonly byte[] MarkerWithNewline = Encoding.ASCII.GetBytes(EncryptedMarker + "\n");
    private static readonly byte[] MarkerFamilyBytes = Encoding.ASCII.GetBytes(MarkerFamily);

    /// <summary>
    /// True for any "iazk-export-" marker, so a file of another version is recognised as
    /// encrypted and reported as unsupported rather than as broken JSON.
    /// </summary>
    public static bool IsEncryptedExportFile(byte[]? content) =>
        content is not null && content.AsSpan().StartsWith(MarkerFamilyBytes);

    public static byte[] SerializeDecrypted(ExportContainer container)
    {
        ArgumentNullException.ThrowIfNull(container);
        // Default serializer options write the C# property names, which TryParseDecrypted looks up
        // with nameof; TotalRecordsCount is left out by its JsonIgnore.
        return JsonSerializer.SerializeToUtf8Bytes(container);
    }

    /// <summary>
    /// Reads a plain export. Reasons: "invalid_json" for text that is not JSON,
    /// "unsupported_format" for JSON that is not an export of a known version, "corrupted" for an
    /// export whose content does not fit the container.
    /// </summary>
    public static bool TryParseDecrypted(byte[]? content, out ExportContainer? container, out string reason)
    {
        container = null;
        // Null and zero-length input get the same reason as unparseable text.
        if (content is null || content.Length == 0)
        {
            reason = "invalid_json";
            return false;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(content);
        }
        catch (JsonException)
        {
            reason = "invalid_json";
            return false;
        }

        // Disposing the document releases its buffers; the container deserialized from it does not
        // depend on them.
        using (document)
        {
            var root = document.RootElement;
            // The header is checked before the full deserialization. Example: Format
            // "jalsaTix-export" with FormatVersion 2 gives "unsupported_format", not "corrupted".
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(nameof(ExportContainer.Format), out var format)
                || format.ValueKind != JsonValueKind.String
                || format.GetString() != ExportContainer.FormatName
                || !root.TryGetProperty(nameof(ExportContainer.FormatVersion), out var version)
                || !version.TryGetInt32(out var formatVersion)
                || formatVersion != ExportContainer.CurrentFormatVersion)
            {
                reason = "unsupported_format";
                return false;
            }

            try
            {
                // A value of the wrong JSON type, such as text where a date is expected, throws
                // JsonException and ends as "corrupted".
                container = root.Deserialize<ExportContainer>();
            }
            catch (JsonException)
            {
                container = null;
            }
        }

        if (container is null)
        {
            reason = "corrupted";
            return false;
        }

        // A collection written as null reads as empty, so the import can walk every list.
        container.Categories ??= new();
        container.Items ??= new();
        container.CreditCards ??= new();
        container.Totp ??= new();
        container.DiscountCards ??= new();
        container.Documents ??= new();
        // An empty reason goes with every successful parse.
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Encrypts the container with a key derived from <paramref name="password"/> by the export
    /// Argon2id settings. <see cref="KdfInsufficientMemoryException"/> passes to the caller.
    /// </summary>
    public static byte[] Encrypt(ExportContainer container, string password)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentException.ThrowIfNullOrEmpty(password);

        // These write parameters are stored in the envelope and bound into the AAD, so the reader
        // derives the key with the same settings.
        var parameters = KdfOptions.Export.Policy.Write;
        // A fresh random salt and nonce per call: two encryptions of one container with one
        // password give different files.
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var plaintext = SerializeDecrypted(container);
        // GCM adds no padding, so the ciphertext has exactly the plaintext's length.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagLength];
        var passwordBytes = PasswordKdfInput.Encode(password);
        byte[]? key = null;
        try
        {
            key = KdfOptions.Export.KeyDerivation.DeriveKey(passwordBytes, salt, parameters, KeyLength);
            using (var gcm = new AesGcm(key, TagLength))
            {
                // The AAD covers the KDF name, parameters and cipher name; changing any of them in
                // the file makes decryption fail authentication.
                gcm.Encrypt(nonce, plaintext, ciphertext, tag, CanonicalAad.ForExport(KdfName, parameters, CipherName));
            }
        }
        finally
        {
            // This runs even when DeriveKey throws; key stays null then, hence the check.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(plaintext);
            if (key != null)
                CryptographicOperations.ZeroMemory(key);
        }

        var envelope = new ExportEnvelope
        {
            Kdf = KdfName,
            KdfMemoryKiB = parameters.MemoryKiB,
            KdfIterations = parameters.Iterations,
            KdfParallelism = parameters.Parallelism,
            Salt = Convert.ToBase64String(salt),
            Cipher = CipherName,
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            Ciphertext = Convert.ToBase64String(ciphertext)
        };
        // The output is the marker, one LF and the envelope JSON, with nothing after it.
        var json = JsonSerializer.SerializeToUtf8Bytes(envelope);
        var result = new byte[MarkerWithNewline.Length + json.Length];
        MarkerWithNewline.CopyTo(result, 0);
        json.CopyTo(result, MarkerWithNewline.Length);
        return result;
    }

    /// <summary>
    /// Decrypts and parses an encrypted export. The KDF settings in the file must pass the export
    /// policy before the (costly) derivation runs.
    /// </summary>
    public static bool TryDecrypt(byte[]? content, string password, out ExportContainer? container, out ExportFileError error)
    {
        container = null;
        // Example: a file starting "iazk-export-v1\r\n" fails the exact check but matches the
        // shared prefix, so it is reported as UnsupportedVersion; a plain JSON export is reported
        // as CorruptedJson.
        if (content is null || !content.AsSpan().StartsWith(MarkerWithNewline))
        {
            error = IsEncryptedExportFile(content) ? ExportFileError.UnsupportedVersion : ExportFileError.CorruptedJson;
            return false;
        }

        ExportEnvelope? envelope;
        byte[] salt, nonce, tag, ciphertext;
        try
        {
            // Only the bytes after the marker line are parsed; the JSON literal null yields a null
            // envelope.
            envelope = JsonSerializer.Deserialize<ExportEnvelope>(content.AsSpan(MarkerWithNewline.Length));
            if (envelope is null)
            {
                error = ExportFileError.CorruptedJson;
                return false;
            }

            // Bad base64 throws FormatException and a property written as null throws
            // ArgumentNullException; both are caught below.
            salt = Convert.FromBase64String(envelope.Salt);
            nonce = Convert.FromBase64String(envelope.Nonce);
            tag = Convert.FromBase64String(envelope.Tag);
            ciphertext = Convert.FromBase64String(envelope.Ciphertext);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentNullException)
        {
            error = ExportFileError.CorruptedJson;
            return false;
        }

        // A missing Salt keeps its empty default, decodes to zero bytes and fails here as
        // CorruptedJson. The ciphertext length is not limited; any length, zero included, goes on.
        if (salt.Length != SaltLength || nonce.Length != NonceLength || tag.Length != TagLength)
        {
            error = ExportFileError.CorruptedJson;
            return false;
        }

        var parameters = new Argon2Parameters(envelope.KdfMemoryKiB, envelope.KdfIterations, envelope.KdfParallelism);
        // Names are compared ordinally, so "Argon2id" with a capital letter is refused.
        if (!string.Equals(envelope.Kdf, KdfName, StringComparison.Ordinal)
            || !string.Equals(envelope.Cipher, CipherName, StringComparison.Ordinal)
            || KdfOptions.Export.Policy.Check(parameters) != Argon2ParameterCheck.Ok)
        {
            error = ExportFileError.UnsupportedVersion;
            return false;
        }

        // A null password is treated as an empty string.
        var passwordBytes = PasswordKdfInput.Encode(password ?? string.Empty);
        byte[]? key = null;
        // Allocated before the try so the finally block can zero it on every path.
        var plaintext = new byte[ciphertext.Length];
        try
        {
            try
            {
                key = KdfOptions.Export.KeyDerivation.DeriveKey(passwordBytes, salt, parameters, KeyLength);
            }
            catch (KdfInsufficientMemoryException)
            {
                // Unlike Encrypt, lack of memory here becomes an error value instead of an
                // exception.
                error = ExportFileError.KdfInsufficientMemory;
                return false;
            }

            try
            {
                using var gcm = new AesGcm(key, TagLength);
                // The AAD is rebuilt from the file's values, which at this point equal the
                // expected names; if any stored parameter was altered, the AAD differs from the
                // one used to encrypt and the tag check fails.
                gcm.Decrypt(nonce, ciphertext, tag, plaintext, CanonicalAad.ForExport(envelope.Kdf, parameters, envelope.Cipher));
            }
            catch (CryptographicException)
            {
                error = ExportFileError.WrongPasswordOrTampered;
                return false;
            }

            // Decrypted bytes take the plain-export path; "unsupported_format" maps to
            // UnsupportedVersion, and "invalid_json" or "corrupted" map to CorruptedJson.
            if (!TryParseDecrypted(plaintext, out container, out var reason))
            {
                error = reason == "unsupported_format" ? ExportFileError.UnsupportedVersion : ExportFileError.CorruptedJson;
                return false;
            }

            error = ExportFileError.None;
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            // The plaintext is zeroed even on success, after the container has already been built
            // from it.
            CryptographicOperations.ZeroMemory(plaintext);
            if (key != null)
                CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>JSON envelope of an encrypted export (after the marker line).</summary>
    private sealed class ExportEnvelope
    {
        public string Kdf { get; set; } = string.Empty;
        public int KdfMemoryKiB { get; set; }
        public int KdfIterations { get; set; }
        public int KdfParallelism { get; set; }
        /// <summary>
        /// Salt, Nonce, Tag and Ciphertext hold base64 text; the KDF fields hold plain numbers.
        /// </summary>
        public string Salt { get; set; } = string.Empty;
        public string Cipher { get; set; } = string.Empty;
        public string Nonce { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public string Ciphertext { get; set; } = string.Empty;
    }
}
