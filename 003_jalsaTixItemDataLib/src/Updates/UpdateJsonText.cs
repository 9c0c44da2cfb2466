using System.Text.Json;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Byte handling for <em>signed</em> update JSON. A signature covers bytes, so the blank
/// check and the escape scan below look at those bytes rather than at decoded content.
/// </summary>
internal static class UpdateJsonText
{
    /// <summary>
    /// Deep enough for the envelope's shallow structure. The envelope cap keeps the parse
    /// small.
    /// </summary>
    private const int MaxDepth = 32;

    /// <summary>True for empty or whitespace-only input. A leading BOM does not make a body non-empty.</summary>
    public static bool IsBlank(ReadOnlySpan<byte> utf8)
    {
        var rest = SkipBom(utf8);
        foreach (var b in rest)
        {
            // Only the four JSON whitespace bytes count as blank; any other byte, including a lone
            // partial BOM, makes the body non-blank.
            var blank = b is (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r';
            if (!blank)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parses UTF-8 JSON strictly, or null on anything malformed. Comments are refused —
    /// never skipped. A UTF-8 BOM is skipped first:
    /// <see cref="JsonDocument.Parse(ReadOnlyMemory{byte}, JsonDocumentOptions)"/>
    /// does not skip it the way the stream overloads do. The parser's UTF-8 validation
    /// covers the remainder.
    ///
    /// Before parsing, every lone-surrogate escape sequence is refused up front, since such
    /// a string has no faithful decoded form. Every string the tree then holds is asked to
    /// decode once.
    /// </summary>
    public static JsonDocument? TryParse(ReadOnlySpan<byte> utf8)
    {
        var rest = SkipBom(utf8);
        // Run on the bytes after the BOM, the same bytes the parser receives, so escape positions
        // match.
        if (HasUnpairedSurrogateEscape(rest))
        {
            return null;
        }

        JsonDocument? document = null;
        try
        {
            // Copied to an array because the document holds onto its buffer after this method
            // returns, and a span cannot be kept.
            document = JsonDocument.Parse(rest.ToArray(), Options);
            // Runs inside the try, so a string that fails to decode disposes the document and
            // yields null rather than a half-checked tree.
            CheckStrings(document.RootElement);
            return document;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or ArgumentException)
        {
            // Null when Parse itself threw; otherwise the document belongs to no one else and has
            // to be released here.
            document?.Dispose();
            return null;
        }
    }

    // ----- Lone surrogates -----
    // Scanned at the escape level, before decoding, so a lone surrogate is caught in the
    // form it was written.

    /// <summary>Walks the escape sequences in the raw bytes.</summary>
    private static bool HasUnpairedSurrogateEscape(ReadOnlySpan<byte> utf8)
    {
        var i = 0;
        while (i < utf8.Length)
        {
            if (utf8[i] != (byte)'\\')
            {
                i++;
            }
            else if (i + 1 < utf8.Length && utf8[i + 1] == (byte)'u')
            {
                // A truncated or non-hex escape stops the scan with false rather than true, and
                // leaves the refusal to the parser.
                if (!TryReadEscape(utf8, i, out var unit))
                {
                    // Malformed: the parse that follows will say as much.
                    return false;
                }

                if (unit >= 0xD800 && unit <= 0xDBFF)
                {
                    // A high surrogate is legitimate only when the very next escape is
                    // its pair. Anything else is unpaired.
                    if (!TryReadEscape(utf8, i + 6, out var low) || low is < 0xDC00 or > 0xDFFF)
                    {
                        return true;
                    }
                    // Skips both six-byte escapes, so the low half is never revisited and mistaken
                    // for a lone one.
                    i += 12;
                }
                else if (unit is >= 0xDC00 and <= 0xDFFF)
                {
                    return true; // a low surrogate with no high before it
                }
                else
                {
                    i += 6;
                }
            }
            else
            {
                i += 2; // an ordinary two-byte escape (\", \\, \n, ...)
            }
        }
        return false;
    }

    /// <summary>Reads <c>\uXXXX</c> at <paramref name="index"/>; false if it is not one or has non-hex digits.</summary>
    private static bool TryReadEscape(ReadOnlySpan<byte> utf8, int index, out int code)
    {
        code = 0;
        if (index + 6 > utf8.Length || utf8[index] != (byte)'\\' || utf8[index + 1] != (byte)'u')
        {
            return false;
        }
        for (var k = 2; k < 6; k++)
        {
            var digit = utf8[index + k] switch
            {
                >= (byte)'0' and <= (byte)'9' => utf8[index + k] - (byte)'0',
                >= (byte)'a' and <= (byte)'f' => utf8[index + k] - (byte)'a' + 10,
                >= (byte)'A' and <= (byte)'F' => utf8[index + k] - (byte)'A' + 10,
                _ => -1,
            };
            if (digit < 0)
            {
                return false;
            }
            code = (code << 4) | digit;
        }
        return true;
    }

    /// <summary>
    /// Forces every string in the tree to decode once, while the document — and so the
    /// span <see cref="JsonElement.GetString"/> reads from — is still alive, so a string
    /// that cannot decode fails the parse here rather than later.
    /// </summary>
    private static void CheckStrings(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                // Result deliberately unused: the point is that decoding happens at all.
                _ = element.GetString();
                break;

            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    CheckStrings(item);
                }
                break;

            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Property names are strings too, and are decoded here for the same reason as
                    // values.
                    _ = property.Name;
                    CheckStrings(property.Value);
                }
                break;
        }
    }

    /// <summary>A UTF-8 BOM skipped; anything else returned untouched.</summary>
    private static ReadOnlySpan<byte> SkipBom(ReadOnlySpan<byte> utf8) =>
        utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF
            ? utf8[3..]
            : utf8;

    // Comments are refused, not skipped; the depth bounds the parse however big the input.
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        MaxDepth = MaxDepth,
    };
}
