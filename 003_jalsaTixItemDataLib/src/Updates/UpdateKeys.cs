using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Встроенные ключи проверки обновлений (SPKI, NIST P-256).
/// </summary>
public static class UpdateKeys
{
    /// <summary>
    /// Производственные ключи проверки подписи каталога обновлений.
    /// Идентификатор — 1..32 строчных латинских букв/цифр/дефиса; значение —
    /// открытый ключ SubjectPublicKeyInfo в base64, кривая NIST P-256.
    /// Несколько записей — действующие ключи во время ротации.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Prod { get; } = new[]
    {
        new KeyValuePair<string, string>("p1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIPTxc60P07XQh1BhFe+K0Me3rIvVbUu4P65LKebHzBgGZxEumDVkU0iRT7+X4pGTwGY9RcK2re2528B1j57Lbw=="),
        new KeyValuePair<string, string>("p2", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPgSjX+sy+F/o1fQgZzstP6CyLAey7H4AJ5bYDURYwQ1RCLGY/8/hA9RKiqdLihJLkwT1Q3xvHXkA/RwRswCD4w=="),
    };

    /// <summary>Ключи контура DEV.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Dev { get; } = new[]
    {
        new KeyValuePair<string, string>("d1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBTxNCW31SYf8aqB+9DeDqJTZIQrDrMYQzTnYjQXdtGbYjry8D2f39xbELWAy2b48KO5eo5UZ9G3kuo1a+Rvnjg=="),
    };

    /// <summary>Ключи контура TEST.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Test { get; } = new[]
    {
        new KeyValuePair<string, string>("t1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEyWnB26FILsvLytEsl9CKTMw+YYMFWXFgEkLQiwVsJfGYNbHwTIb9zdDmTtaoNT9wAYOg6JyL9EpOjdOzzJcAA=="),
    };
}

/// <summary>
/// Набор доверенных ключей обновлений: id → SubjectPublicKeyInfo (NIST P-256).
/// Операции над набором возвращают новый набор, не изменяя исходный.
/// </summary>
public sealed class UpdateTrustedKeys
{
    /// <summary>
    /// OID of the named curve NIST P-256; ParseSpki rejects any key whose exported curve OID
    /// differs from this string.
    /// </summary>
    private const string NistP256Oid = "1.2.840.10045.3.1.7";
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline cannot slip through the way it can
    /// with $.
    /// </summary>
    private static readonly Regex KeyIdPattern = new(@"\A[a-z0-9-]{1,32}\z", RegexOptions.CultureInvariant);

    private readonly Dictionary<string, byte[]> _spkiByKeyId;

    private UpdateTrustedKeys(Dictionary<string, byte[]> spkiByKeyId)
    {
        _spkiByKeyId = spkiByKeyId;
    }

    public IReadOnlyCollection<string> KeyIds => _spkiByKeyId.Keys;
    public bool IsEmpty => _spkiByKeyId.Count == 0;

    /// <summary>Собирает набор из пар id → SPKI base64; проверяет id и принадлежность NIST P-256.</summary>
    public static UpdateTrustedKeys Create(IEnumerable<KeyValuePair<string, string>> spkiBase64ByKeyId)
    {
        ArgumentNullException.ThrowIfNull(spkiBase64ByKeyId);
        // Ordinal comparison keeps ids byte-exact, so "p1" and "P1" never collide; the upper-case
        // one already fails the id pattern.
        var map = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var pair in spkiBase64ByKeyId)
        {
            if (!IsValidKeyId(pair.Key))
                throw new ArgumentException("Идентификатор ключа должен соответствовать ^[a-z0-9-]{1,32}$.", nameof(spkiBase64ByKeyId));
            // A repeated id is an error rather than overwrite, so a later entry can never silently
            // replace an earlier key.
            if (map.ContainsKey(pair.Key))
                throw new ArgumentException("Идентификатор ключа повторяется.", nameof(spkiBase64ByKeyId));
            map.Add(pair.Key, ParseSpki(pair.Value));
        }
        return new UpdateTrustedKeys(map);
    }

    /// <summary>Объединение с другим набором. Конфликт id с разными ключами — принимается первый.</summary>
    public UpdateTrustedKeys Union(UpdateTrustedKeys other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Copies this set first and then uses TryAdd, so on an id clash the key already here wins
        // and the other set's key is dropped.
        var map = new Dictionary<string, byte[]>(_spkiByKeyId, StringComparer.Ordinal);
        foreach (var pair in other._spkiByKeyId)
            map.TryAdd(pair.Key, pair.Value);
        return new UpdateTrustedKeys(map);
    }

    /// <summary>Копия набора без указанных id (отзыв скомпрометированного ключа).</summary>
    public UpdateTrustedKeys Without(IEnumerable<string> revokedKeyIds)
    {
        ArgumentNullException.ThrowIfNull(revokedKeyIds);
        // Works on a copy so the original set keeps its keys; removing an absent id is a no-op.
        var map = new Dictionary<string, byte[]>(_spkiByKeyId, StringComparer.Ordinal);
        foreach (var id in revokedKeyIds)
        {
            // Null ids are skipped instead of throwing, so a revocation list with holes still
            // applies the rest.
            if (id != null)
                map.Remove(id);
        }
        return new UpdateTrustedKeys(map);
    }

    internal static bool IsValidKeyId(string? keyId) => keyId != null && KeyIdPattern.IsMatch(keyId);

    /// <summary>Есть ли ключ с таким id.</summary>
    internal bool Contains(string keyId) => _spkiByKeyId.ContainsKey(keyId);

    /// <summary>Проверяет подпись P-256 (r||s) над данными ключом с указанным id.</summary>
    internal bool Verify(string keyId, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // An unknown or revoked id simply fails verification instead of throwing.
        if (!_spkiByKeyId.TryGetValue(keyId, out var spki))
            return false;
        try
        {
            // A fresh ECDsa per call, disposed on exit; the stored value is only the SPKI byte
            // array.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // The signature must be raw r||s, 64 bytes for P-256, not DER; a DER-encoded signature
            // returns false.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // Malformed key or signature bytes count as a failed check, so callers only ever see
            // true or false.
            return false;
        }
    }

    /// <summary>Разбирает и проверяет встроенный ключ: base64 SPKI, обязательно NIST P-256.</summary>
    private static byte[] ParseSpki(string spkiBase64)
    {
        if (string.IsNullOrEmpty(spkiBase64))
            throw new ArgumentException("Открытый ключ не задан.", nameof(spkiBase64));
        try
        {
            var spki = Convert.FromBase64String(spkiBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // Only the public part is exported (false); the curve OID check needs nothing more.
            var parameters = ecdsa.ExportParameters(false);
            // Rejects keys on other curves even if they parse, for example P-384, keeping every
            // trusted key on P-256.
            if (parameters.Curve.Oid.Value != NistP256Oid)
                throw new ArgumentException("Ключ должен быть на кривой NIST P-256.", nameof(spkiBase64));
            return spki;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Bad base64 and bad key bytes are both reported as ArgumentException naming the
            // parameter, with the cause kept as inner exception.
            throw new ArgumentException("Ключ не является SubjectPublicKeyInfo (base64) на кривой NIST P-256.",
                nameof(spkiBase64), ex);
        }
    }
}
