using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// The result of reading an envelope. Either accepted, or a failure with its reason —
/// never a payload alongside a failure.
/// </summary>
/// <param name="Payload">The inner document. Null when <see cref="IsValid"/> is false.</param>
/// <param name="SignedByKeyId">The key that vouches for it. Null when <see cref="IsValid"/> is false.</param>
public sealed record EnvelopeReadResult(byte[]? Payload, EnvelopeError Error, string? SignedByKeyId)
{
    /// <summary>True only when <see cref="Error"/> is <see cref="EnvelopeError.None"/>.</summary>
    public bool IsValid => Error == EnvelopeError.None;
}

/// <summary>
/// Reads the signed outer format: one JSON object whose <c>payload</c> is a base64 of
/// the inner document and whose <c>signatures</c> each name the key that made them.
/// </summary>
/// <remarks>
/// <para>Byte-exact by design. The signature covers the inner document's bytes, and those
/// bytes are exactly what is decoded — never re-serialised, re-encoded, or re-indented.
/// Verification happens before the payload object graph is materialised.</para>
/// <para>Trust is a two-part jury: at least one signature must name a key we know AND
/// verify. A signature from a stranger proves nothing — they can make documents too — so
/// a stranger-only envelope is <see cref="EnvelopeError.NoTrustedSignature"/>, and a
/// recognised key with a wrong signature is <see cref="EnvelopeError.BadSignature"/>.
/// Unparseable input is refused before any of that is asked.</para>
/// </remarks>
public static class UpdateEnvelopeReader
{
    /// <summary>The whole envelope document, in bytes. Over this is refused before parsing.</summary>
    public const int MaxEnvelopeBytes = 64 * 1024;

    /// <summary>The decoded inner document, in bytes; the signed region.</summary>
    public const int MaxPayloadBytes = 48 * 1024;

    /// <summary>
    /// The only format this reader accepts. Pinned here rather than read from the
    /// document, so a forged envelope cannot introduce a format by naming one.
    /// </summary>
    public const string Format = "jalsatix-update-envelope/1";

    /// <summary>The only signature algorithm accepted.</summary>
    public const string Algorithm = "ecdsa-p256-sha256";

    /// <summary>
    /// The text that opens the signed region. Fixed so every signer produces, and every
    /// verifier checks, the same bytes.
    /// </summary>
    public const string SignatureDomain = "jalsaTix Windows update v2";

    /// <summary>A small bound — trust needs one good signature, not several.</summary>
    private const int MaxSignatures = 4;

    /// <summary>An ECDSA P-256 signature in IEEE P1363 form: two 32-byte integers.</summary>
    private const int SignatureBytes = 64;

    /// <summary>
    /// Reads an envelope. Never throws for document problems — they are reported in the
    /// result; only programmer errors (null keys) throw.
    /// </summary>
    public static EnvelopeReadResult Read(ReadOnlySpan<byte> utf8Json, UpdateTrustedKeys trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);

        if (utf8Json.Length == 0)
        {
            return Fail(EnvelopeError.Empty);
        }
        if (utf8Json.Length > MaxEnvelopeBytes)
        {
            return Fail(EnvelopeError.TooLarge);
        }
        // Checked after the size cap, so a huge blank body reads as too large rather than empty.
        if (UpdateJsonText.IsBlank(utf8Json))
        {
            return Fail(EnvelopeError.Empty);
        }

        using var document = UpdateJsonText.TryParse(utf8Json);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return Fail(EnvelopeError.NotJson);
        }

        try
        {
            return ReadObject(document.RootElement, trustedKeys);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or FormatException or JsonException)
        {
            // The tree accessors are defensive; this guards what JsonElement navigation
            // can still throw.
            return Fail(EnvelopeError.NotJson);
        }
    }

    /// <summary>
    /// The exact byte string a signer signs and a verifier checks: the domain text, a
    /// zero byte, then the payload verbatim. Public so a producer can sign without
    /// re-deriving it — a second implementation of this would be a second chance to get
    /// the one byte wrong.
    /// </summary>
    public static byte[] SignedBytes(ReadOnlySpan<byte> payload)
    {
        // The zero byte at index domain.Length is left from the array's zero fill rather than
        // written. For a 10-byte payload the result is 26 domain bytes, one zero, then the 10
        // payload bytes: 37 in all.
        var domain = Encoding.UTF8.GetBytes(SignatureDomain);
        var bytes = new byte[domain.Length + 1 + payload.Length];
        domain.CopyTo(bytes, 0);
        payload.CopyTo(bytes.AsSpan(domain.Length + 1));
        return bytes;
    }

    // ----- The object itself -----

    private static EnvelopeReadResult ReadObject(
        JsonElement root, UpdateTrustedKeys trustedKeys)
    {
        // Signatures are looked at first, so a document with none fails as untrusted before its
        // format or payload are judged. A present but non-array value still counts as having
        // signatures here and is refused as a bad envelope further down.
        var hasSignatures = root.TryGetProperty("signatures", out var signaturesElement)
            && signaturesElement.ValueKind != JsonValueKind.Null
            && (signaturesElement.ValueKind != JsonValueKind.Array
                || signaturesElement.GetArrayLength() > 0);

        if (!hasSignatures)
        {
            return Fail(EnvelopeError.NoTrustedSignature);
        }

        if (!root.TryGetProperty("format", out var formatElement)
            || formatElement.ValueKind != JsonValueKind.String)
        {
            return Fail(EnvelopeError.BadEnvelope);
        }
        if (!string.Equals(formatElement.GetString(), Format, StringComparison.Ordinal))
        {
            return Fail(EnvelopeError.UnsupportedFormat);
        }

        // An algorithm other than ours is skipped inside the reader, so this list may be empty
        // even though the JSON array was not; that case ends as no-trusted-signature, not as a bad
        // envelope.
        if (!TryReadSignatures(signaturesElement, out var signatures))
        {
            return Fail(EnvelopeError.BadEnvelope);
        }

        if (!root.TryGetProperty("payload", out var payloadElement)
            || payloadElement.ValueKind != JsonValueKind.String
            || !TryDecodeBase64(payloadElement.GetString(), out var payload))
        {
            return Fail(EnvelopeError.BadEnvelope);
        }
        // An empty payload is refused here, so a signature is never checked over the domain text
        // alone.
        if (payload.Length is 0 or > MaxPayloadBytes)
        {
            return Fail(EnvelopeError.BadEnvelope);
        }

        // Verification runs on the decoded bytes before anything parses them, so an unsigned
        // document's content is never looked at.
        var trusted = CheckSignatures(trustedKeys, payload, signatures, out var signedBy);
        if (trusted != EnvelopeError.None)
        {
            return Fail(trusted);
        }

        return new EnvelopeReadResult(payload, EnvelopeError.None, signedBy);
    }

    /// <summary>False when the element is not a small array of well-formed signature objects.</summary>
    private static bool TryReadSignatures(
        JsonElement array, out List<(string KeyId, byte[] Signature)> signatures)
    {
        signatures = [];
        // Checking the count before looping caps how many decodes and verifications one envelope
        // can cost: at most four.
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > MaxSignatures)
        {
            return false;
        }

        foreach (var element in array.EnumerateArray())
        {
            // Any malformed entry fails the whole list, even one that would have been skipped for
            // its algorithm; only the algorithm check itself lets an entry be passed over.
            if (element.ValueKind != JsonValueKind.Object
                || !TryString(element, "keyId", out var keyId)
                || !UpdateTrustedKeys.IsValidKeyId(keyId) // well-formed or the signature never reads
                || !TryString(element, "algorithm", out var algorithm))
            {
                return false;
            }

            // A signature in an algorithm this reader does not know is passed over: it
            // can neither vouch for the envelope nor count against it.
            if (algorithm != Algorithm)
            {
                continue;
            }
            if (!TryString(element, "value", out var value)
                || !TryDecodeBase64(value, out var signature)
                || signature.Length != SignatureBytes)
            {
                return false;
            }

            signatures.Add((keyId, signature));
        }
        return true;
    }

    // ----- Trust -----

    /// <summary>
    /// The jury, with no shortcuts: every signature is checked, and any one that fails to
    /// verify while naming a known key fails the whole envelope. "First that verifies"
    /// would let a forged signature attached to a genuine one stand the envelope up.
    /// Signatures from strangers prove nothing either way, so they are passed over rather
    /// than treated as failures: a stranger's document fails as no-trusted-signature, not
    /// as a forged one.
    /// </summary>
    private static EnvelopeError CheckSignatures(
        UpdateTrustedKeys keys,
        byte[] payload,
        List<(string KeyId, byte[] Signature)> signatures,
        out string? signedBy)
    {
        signedBy = null;
        var signedBytes = SignedBytes(payload);

        var forged = false;
        foreach (var (keyId, signature) in signatures)
        {
            if (!keys.Contains(keyId))
            {
                // A stranger's signature proves nothing either way — they can sign
                // documents too. It is not evidence of forgery, only of nothing.
                continue;
            }

            if (!keys.Verify(keyId, signedBytes, signature))
            {
                // Named a key we know, and did not verify.
                forged = true;
                continue;
            }

            // The first verifying key is reported, but the loop keeps going so that a later forged
            // signature from a known key can still fail the envelope.
            signedBy ??= keyId;
        }

        if (forged)
        {
            // Cleared so a forged envelope never reports a signer, even when another signature
            // verified.
            signedBy = null;
            return EnvelopeError.BadSignature;
        }

        return signedBy is null ? EnvelopeError.NoTrustedSignature : EnvelopeError.None;
    }

    // ----- Fields and encoding -----

    private static bool TryString(JsonElement parent, string name, out string? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        value = element.GetString();
        return value is not null;
    }

    /// <summary>
    /// Strict base64: standard alphabet only and a length that is a multiple of 4.
    /// <see cref="Convert.TryFromBase64String"/> alone accepts whitespace, which is
    /// refused here.
    /// </summary>
    private static bool TryDecodeBase64(string? text, out byte[] bytes)
    {
        bytes = [];
        // The character and length checks refuse whitespace and newlines, which the library
        // decoder would skip. Padding can still appear in odd positions; the decoder rejects
        // those.
        if (string.IsNullOrEmpty(text) || text.Length % 4 != 0
            || !text.All(static c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '='))
        {
            return false;
        }

        // Four characters decode to at most three bytes, so this buffer always fits; padding makes
        // written smaller, as with "QQ==" giving 1 byte out of a buffer of 3.
        var buffer = new byte[text.Length / 4 * 3];
        if (!Convert.TryFromBase64String(text, buffer, out var written))
        {
            return false;
        }
        bytes = buffer[..written];
        return true;
    }

    /// <summary>The payload is never copied out when the envelope fails.</summary>
    private static EnvelopeReadResult Fail(EnvelopeError error) => new(null, error, null);
}
