using System.Text.Json;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Чтение и атомарная запись файла состояния быстрого доступа. Строгий разбор: закрытый
/// набор полей, FormatVersion 1, включённое состояние — только с полным составом
/// (согласие пользователя версии ≥ 1 и завёрнутый ключ зеркала). Записи v1-уровня
/// (migrated_v1 / версия 0 / без ключа) дают <see cref="DiscountQuickAccessStateError.InvalidValue"/>.
/// </summary>
public static class DiscountQuickAccessStateStore
{
    /// <summary>
    /// Any file larger than this is rejected as TooLarge before its bytes are read; the size also
    /// bounds the key buffer in IsCompleteEnabledState.
    /// </summary>
    public const int MaxFileSizeBytes = 4096;
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// The closed set of accepted names, compared ordinally, so case matters. WriteAtomic
    /// serializes every public property under its own name, so a new serialized property of the
    /// state needs an entry here, or files written with it fail to read as UnexpectedField.
    /// </summary>
    private static readonly string[] KnownProperties =
    [
        nameof(DiscountQuickAccessState.FormatVersion), nameof(DiscountQuickAccessState.Enabled),
        nameof(DiscountQuickAccessState.ConsentAtUtc), nameof(DiscountQuickAccessState.ConsentTextVersion),
        nameof(DiscountQuickAccessState.ConsentSource), nameof(DiscountQuickAccessState.WrappedMirrorKey),
        nameof(DiscountQuickAccessState.LastVerifiedAtUtc), nameof(DiscountQuickAccessState.LastVerifiedFingerprint),
    ];

    /// <summary>
    /// Returns false with state null and exactly one error code, checked in this order: NotFound,
    /// TooLarge, IoError, MalformedJson (bad JSON, a non-object root or a repeated name),
    /// UnexpectedField, InvalidValue.
    /// </summary>
    public static bool TryRead(string path, out DiscountQuickAccessState? state, out DiscountQuickAccessStateError error)
    {
        state = null;
        byte[] content;
        try
        {
            // File.Exists returns false rather than throwing for an invalid or inaccessible path,
            // so such paths also report NotFound.
            if (!File.Exists(path))
            {
                error = DiscountQuickAccessStateError.NotFound;
                return false;
            }

            // The size is checked before reading so an oversized file is never loaded.
            if (new FileInfo(path).Length > MaxFileSizeBytes)
            {
                error = DiscountQuickAccessStateError.TooLarge;
                return false;
            }

            content = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = DiscountQuickAccessStateError.IoError;
            return false;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(content);
        }
        catch (JsonException)
        {
            error = DiscountQuickAccessStateError.MalformedJson;
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = DiscountQuickAccessStateError.MalformedJson;
                return false;
            }

            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // JsonDocument keeps every copy of a repeated name, so a duplicate is caught here
                // instead of one copy silently winning.
                if (values.ContainsKey(property.Name))
                {
                    error = DiscountQuickAccessStateError.MalformedJson;
                    return false;
                }

                if (Array.IndexOf(KnownProperties, property.Name) < 0)
                {
                    error = DiscountQuickAccessStateError.UnexpectedField;
                    return false;
                }

                values[property.Name] = property.Value;
            }

            var parsed = new DiscountQuickAccessState();
            // FormatVersion must be an integral JSON number equal to 1, so "1" or 1.5 fails.
            // Enabled must be a literal true or false. Every other field may be absent or null.
            if (!values.TryGetValue(nameof(parsed.FormatVersion), out var format)
                || format.ValueKind != JsonValueKind.Number || !format.TryGetInt32(out var formatVersion)
                || formatVersion != CurrentFormatVersion
                || !values.TryGetValue(nameof(parsed.Enabled), out var enabled)
                || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                || !TryDate(values, nameof(parsed.ConsentAtUtc), out var consentAt)
                || !TryInt(values, nameof(parsed.ConsentTextVersion), out var textVersion)
                || !TryString(values, nameof(parsed.ConsentSource), out var source)
                || !TryString(values, nameof(parsed.WrappedMirrorKey), out var wrappedKey)
                || !TryDate(values, nameof(parsed.LastVerifiedAtUtc), out var verifiedAt)
                || !TryString(values, nameof(parsed.LastVerifiedFingerprint), out var fingerprint))
            {
                error = DiscountQuickAccessStateError.InvalidValue;
                return false;
            }

            parsed.FormatVersion = formatVersion;
            parsed.Enabled = enabled.GetBoolean();
            parsed.ConsentAtUtc = consentAt;
            parsed.ConsentTextVersion = textVersion;
            parsed.ConsentSource = source;
            parsed.WrappedMirrorKey = wrappedKey;
            parsed.LastVerifiedAtUtc = verifiedAt;
            parsed.LastVerifiedFingerprint = fingerprint;

            // A disabled state may hold partial consent data or none; only an enabled one must be
            // complete.
            if (parsed.Enabled && !IsCompleteEnabledState(parsed))
            {
                error = DiscountQuickAccessStateError.InvalidValue;
                return false;
            }

            state = parsed;
            error = DiscountQuickAccessStateError.None;
            return true;
        }
    }

    /// <summary>
    /// Writes to a unique temporary file beside the target ("&lt;name&gt;.&lt;id&gt;.tmp"), flushes it to
    /// disk and moves it over the target, so a reader sees the old or the new state, never a part.
    /// </summary>
    public static void WriteAtomic(string path, DiscountQuickAccessState state)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(state);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // Without a directory part the path is relative to the current directory and nothing
            // is created.
            Directory.CreateDirectory(directory);
        }

        // Default options write null properties as JSON null, which TryRead takes as absent.
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(state);
        // The unique name keeps concurrent writers apart, and keeping the file in the target's
        // directory keeps the move on one volume.
        string tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails rather than truncate if a file of that name already exists.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content, 0, content.Length);
                // The data reaches the disk before the move makes it the target.
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // A failed cleanup is ignored so the original exception is rethrown with its stack.
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>True when no state file is left (deleted now or absent); false if deletion failed.</summary>
    public static bool TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so an absent file gives true.
            File.Delete(path);
            return !File.Exists(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsCompleteEnabledState(DiscountQuickAccessState state)
    {
        // "is not >= 1" is also true for null. The source must be exactly "user", ordinal and
        // case-sensitive.
        if (state.ConsentAtUtc is null || state.ConsentTextVersion is not >= 1
            || !string.Equals(state.ConsentSource, "user", StringComparison.Ordinal)
            || string.IsNullOrEmpty(state.WrappedMirrorKey))
        {
            return false;
        }

        // Decoded Base64 is at most three quarters of its text length (8 chars give at most 6
        // bytes), so Length bytes always fit. A key read from a file of at most 4096 bytes has at
        // most 4096 chars.
        Span<byte> buffer = stackalloc byte[state.WrappedMirrorKey.Length];
        // The key must decode to at least one byte; text that decodes to nothing counts as
        // missing.
        return Convert.TryFromBase64String(state.WrappedMirrorKey, buffer, out var written) && written > 0;
    }

    // Absent and JSON null both give null; any other kind than the field's own is invalid.
    private static bool TryString(Dictionary<string, JsonElement> values, string name, out string? value)
    {
        value = null;
        if (!values.TryGetValue(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString();
        return true;
    }

    /// <summary>
    /// A fractional or out-of-range number is invalid, not truncated.
    /// </summary>
    private static bool TryInt(Dictionary<string, JsonElement> values, string name, out int? value)
    {
        value = null;
        if (!values.TryGetValue(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var number))
        {
            return false;
        }

        value = number;
        return true;
    }

    /// <summary>
    /// Only a string that JsonElement.TryGetDateTime accepts counts; a number or free-form text is
    /// invalid.
    /// </summary>
    private static bool TryDate(Dictionary<string, JsonElement> values, string name, out DateTime? value)
    {
        value = null;
        if (!values.TryGetValue(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String || !element.TryGetDateTime(out var date))
        {
            return false;
        }

        value = date;
        return true;
    }
}
