/*
 * Reads and writes the persisted update state as indented UTF-8 JSON. Serialize writes every
 * field, using explicit JSON nulls for absent values. Parse rebuilds an UpdateStateDocument
 * through ParseRoot and a chain of Try helpers, where any helper returning false rejects the whole
 * document. Parse separates three outcomes: blank input or a file stored for another contour
 * yields an empty state without flagging corruption, while malformed or out-of-range content
 * yields an empty state with isCorrupted set. The record's own equality compares revoked key ids
 * by content, so a document read back from its serialized bytes can compare equal to the one
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace jalsaTix.ItemDataLib.Updates;

public sealed record UpdateStateDocument(
    UpdateContour Contour,
    string? ManifestUri,
    DateTimeOffset? LastSuccessfulCheckUtc,
    DateTimeOffset? LastAcceptedPublishedAt,
    IReadOnlyList<string> RevokedKeyIds,
    string? RejectedFingerprint,
    UpdatePendingState? Pending,
    PendingNotice? Notice)
{
    /// <summary>
    /// Starting state used for blank, foreign-contour and corrupted files: no manifest, no times,
    /// an empty revoked list and no pending update or notice.
    /// </summary>
    public static UpdateStateDocument Empty(UpdateContour contour)
        => new(contour, null, null, null, Array.Empty<string>(), null, null, null);

    /// <summary>
    /// Replaces the generated record equality, which would compare the RevokedKeyIds list by
    /// reference. Here two documents holding the same ids in the same order are equal even when the
    /// lists are different instances.
    /// </summary>
    public bool Equals(UpdateStateDocument? other)
        => other is not null
           && Contour == other.Contour
           && ManifestUri == other.ManifestUri
           && LastSuccessfulCheckUtc == other.LastSuccessfulCheckUtc
           && LastAcceptedPublishedAt == other.LastAcceptedPublishedAt
           && RevokedKeyIds.SequenceEqual(other.RevokedKeyIds)
           && RejectedFingerprint == other.RejectedFingerprint
           && object.Equals(Pending, other.Pending)
           && object.Equals(Notice, other.Notice);

    /// <summary>
    /// Hashes only the revoked-id count, not the ids themselves. Documents that are equal under
    /// Equals have the same sequence and therefore the same count, so they always hash alike.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Contour, ManifestUri, LastSuccessfulCheckUtc, LastAcceptedPublishedAt, RevokedKeyIds.Count, RejectedFingerprint, Pending, Notice);
}

public static class UpdateStateDocumentJson
{
    /// <summary>
    /// Parse accepts only this exact value. A file with any other format number, higher or lower,
    /// is treated as corrupted.
    /// </summary>
    public const int Format = 2;
    public const string FileName = "update-state.json";

    /// <summary>
    /// Parsing limits: a longer revoked list, a larger installer size or a higher counter makes the
    /// whole file count as corrupted.
    /// </summary>
    private const int MaxRevokedKeys = 64;
    private const long MaxInstallerSize = 2_147_483_648L;
    private const int MaxFailedAttempts = 2;
    private const int MaxInterruptions = 1;
    /// <summary>
    /// Accepts upper- or lower-case hex, unlike FingerprintPattern, whose hash part must be lower
    /// case.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("\\A[0-9a-fA-F]{64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex FingerprintPattern = new(@"\A[0-9.]{7,23}\|[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

    public static UpdateStateDocument Parse(ReadOnlySpan<byte> utf8, UpdateContour contour, out bool isCorrupted)
    {
        isCorrupted = false;
        // A blank file is an ordinary empty state, so isCorrupted stays false.
        if (UpdateJsonText.IsBlank(utf8))
        {
            return UpdateStateDocument.Empty(contour);
        }

        // A null result means the bytes are not valid JSON; it falls through to the corrupted path
        // below.
        using var document = UpdateJsonText.TryParse(utf8);
        UpdateStateDocument? parsed = null;
        if (document is not null && document.RootElement.ValueKind == JsonValueKind.Object)
        {
            // A file written for another contour is not reported as corrupted: the early return
            // leaves isCorrupted false. The two exception types are caught and counted as
            // corruption.
            try { parsed = ParseRoot(document.RootElement, contour, out var alien); if (alien) { return UpdateStateDocument.Empty(contour); } }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException) { parsed = null; }
        }

        // Reached by non-JSON input, a non-object root, a failed ParseRoot or a caught exception.
        isCorrupted = parsed is null;
        return parsed ?? UpdateStateDocument.Empty(contour);
    }

    public static byte[] Serialize(UpdateStateDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        using var memory = new MemoryStream();
        // Relaxed escaping leaves characters unescaped that the default encoder would escape, such
        // as non-ASCII text. The fixed two-space indent and "\n" line endings keep the output the
        // same on every platform.
        var options = new JsonWriterOptions
        {
            Indented = true,
            IndentCharacter = ' ',
            IndentSize = 2,
            NewLine = "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        using (var writer = new Utf8JsonWriter(memory, options))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", Format);
            writer.WriteString("contour", UpdateContours.ToJsonName(document.Contour));
            // WriteString with a null string emits a JSON null, which IsPresent reads back as
            // absent.
            writer.WriteString("manifestUri", document.ManifestUri);
            WriteTime(writer, "lastSuccessfulCheckUtc", document.LastSuccessfulCheckUtc);
            WriteTime(writer, "lastAcceptedPublishedAt", document.LastAcceptedPublishedAt);
            // The array is always written, even when empty; Parse also accepts it missing or null.
            writer.WriteStartArray("revokedKeyIds");
            foreach (var keyId in document.RevokedKeyIds) { writer.WriteStringValue(keyId); }
            writer.WriteEndArray();
            writer.WriteString("rejectedFingerprint", document.RejectedFingerprint);
            WritePending(writer, document.Pending);
            WriteNotice(writer, document.Notice);
            writer.WriteEndObject();
        }

        return memory.ToArray();
    }

    private static void WritePending(Utf8JsonWriter writer, UpdatePendingState? pending)
    {
        if (pending is null) { writer.WriteNull("pending"); return; }
        writer.WriteStartObject("pending");
        // The text must parse again with AppVersion.TryParse, or the next Parse rejects the whole
        // file.
        writer.WriteString("version", pending.Version.ToString());
        writer.WriteString("fileName", pending.FileName);
        writer.WriteNumber("size", pending.Size);
        writer.WriteString("sha256", pending.Sha256);
        writer.WriteString("etag", pending.ETag);
        // Enum names are written as-is. TryPhase accepts only the four exact, case-sensitive
        // names, so a renamed or added phase would make saved files read as corrupted.
        writer.WriteString("phase", pending.Phase.ToString());
        writer.WriteNumber("failedAttempts", pending.FailedAttempts);
        writer.WriteNumber("interruptions", pending.Interruptions);
        // The failure's class is written under "kind", the same key TryLastFailure reads.
        if (pending.LastFailure is { } failure)
        {
            writer.WriteStartObject("lastFailure");
            writer.WriteString("kind", failure.Class.ToString());
            WriteCode(writer, failure.Code);
            WriteTime(writer, "atUtc", failure.AtUtc);
            writer.WriteEndObject();
        }
        else { writer.WriteNull("lastFailure"); }

        if (pending.InstallLaunch is { } launch)
        {
            writer.WriteStartObject("installLaunch");
            writer.WriteString("mode", launch.Mode);
            WriteTime(writer, "atUtc", launch.AtUtc);
            writer.WriteEndObject();
        }
        else { writer.WriteNull("installLaunch"); }
        // Always written as a boolean; TryBool treats a missing or null value as false.
        writer.WriteBoolean("rebootRequired", pending.RebootRequired);
        writer.WriteEndObject();
    }

    private static void WriteNotice(Utf8JsonWriter writer, PendingNotice? notice)
    {
        if (notice is null) { writer.WriteNull("notice"); return; }
        writer.WriteStartObject("notice");
        writer.WriteString("kind", notice.Kind.ToString());
        writer.WriteString("version", notice.Version.ToString());
        WriteCode(writer, notice.Code);
        writer.WriteString("runningVersion", notice.RunningVersion.ToString());
        writer.WriteEndObject();
    }

    private static void WriteCode(Utf8JsonWriter writer, int? code)
    {
        if (code is int value) { writer.WriteNumber("code", value); }
        else { writer.WriteNull("code"); }
    }

    private static void WriteTime(Utf8JsonWriter writer, string name, DateTimeOffset? value)
    {
        // Converted to UTC first, so zzz always gives "+00:00". The F specifiers drop trailing
        // zeros, so a half-second fraction is written as ".5" rather than ".5000000".
        if (value is DateTimeOffset time) { writer.WriteString(name, time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture)); }
        else { writer.WriteNull(name); }
    }

    private static UpdateStateDocument? ParseRoot(JsonElement root, UpdateContour contour, out bool alienContour)
    {
        alienContour = false;
        // Format and contour are checked before any other field. A file from another contour is
        // therefore reported as foreign even when its remaining fields would fail validation.
        if (!TryInt(root, "format", out var format) || format != Format || !TryRequiredString(root, "contour", out var contourName) || !UpdateContours.TryParseJsonName(contourName, out var storedContour)) { return null; }
        // Returning null here is not corruption; Parse checks alienContour first and returns an
        // empty state.
        if (storedContour != contour) { alienContour = true; return null; }
        if (!TryNullableString(root, "manifestUri", out var manifestUri)
            || !TryNullableTime(root, "lastSuccessfulCheckUtc", out var lastCheck)
            || !TryNullableTime(root, "lastAcceptedPublishedAt", out var lastAccepted)
            || !TryRevoked(root, out var revoked)
            || !TryFingerprint(root, out var fingerprint)
            || !TryPending(root, out var pending)
            || !TryNotice(root, out var notice))
        { return null; }
        // Passes the caller's contour, which at this point equals the stored one.
        return new UpdateStateDocument(contour, manifestUri, lastCheck, lastAccepted, revoked, fingerprint, pending, notice);
    }

    private static bool TryRevoked(JsonElement root, out IReadOnlyList<string> revoked)
    {
        revoked = Array.Empty<string>();
        if (!IsPresent(root, "revokedKeyIds", out var element)) { return true; }
        // The length cap is checked before enumerating; a list of 65 ids fails without any id
        // being examined.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > MaxRevokedKeys) { return false; }
        var list = new List<string>();
        // A non-string item is passed on as null, and any id rejected by IsValidKeyId fails the
        // whole list and the document.
        foreach (var item in element.EnumerateArray()) { var keyId = item.ValueKind == JsonValueKind.String ? item.GetString() : null; if (!UpdateTrustedKeys.IsValidKeyId(keyId)) { return false; } list.Add(keyId!); }
        revoked = list;
        return true;
    }

    private static bool TryFingerprint(JsonElement root, out string? fingerprint)
    {
        if (!TryNullableString(root, "rejectedFingerprint", out fingerprint)) { return false; }
        if (fingerprint is null) { return true; }
        // Besides the shape check, the text before the pipe must parse as an AppVersion. A string
        // of dots such as "......." matches the pattern but can still be rejected here.
        return FingerprintPattern.IsMatch(fingerprint) && AppVersion.TryParse(fingerprint[..fingerprint.IndexOf('|')], out _);
    }

    private static bool TryPending(JsonElement root, out UpdatePendingState? pending)
    {
        pending = null;
        if (!IsPresent(root, "pending", out var element)) { return true; }
        // Size must lie in 1 to 2,147,483,648 bytes inclusive. A missing failedAttempts or
        // interruptions value counts as 0, while a present value above 2 or 1 respectively, or a
        // negative one, fails the document.
        if (element.ValueKind != JsonValueKind.Object
            || !TryRequiredString(element, "version", out var versionText) || !AppVersion.TryParse(versionText, out var version)
            || !TryRequiredString(element, "fileName", out var fileName) || !UpdatePackageLocator.IsValidInstallerFileName(fileName)
            || !TryLong(element, "size", out var size) || size is < 1 or > MaxInstallerSize
            || !TryRequiredString(element, "sha256", out var sha) || !Sha256Pattern.IsMatch(sha)
            || !TryNullableString(element, "etag", out var etag)
            || !TryRequiredString(element, "phase", out var phaseText) || !TryPhase(phaseText, out var phase)
            || !TryBoundedInt(element, "failedAttempts", MaxFailedAttempts, out var failed)
            || !TryBoundedInt(element, "interruptions", MaxInterruptions, out var interruptions)
            || !TryLastFailure(element, out var failure)
            || !TryInstallLaunch(element, out var launch)
            || !TryBool(element, "rebootRequired", out var rebootRequired))
        { return false; }
        // The phase and counters are taken as stored; this method does not check them against each
        // other.
        pending = new UpdatePendingState(version, fileName, size, sha, etag, phase, failed, interruptions, failure, launch, rebootRequired);
        return true;
    }

    private static bool TryLastFailure(JsonElement pending, out InstallFailureInfo? failure)
    {
        failure = null;
        if (!IsPresent(pending, "lastFailure", out var element)) { return true; }
        if (element.ValueKind != JsonValueKind.Object
            || !TryRequiredString(element, "kind", out var kindText) || !TryFailureClass(kindText, out var failureClass)
            || !TryNullableInt(element, "code", out var code)
            || !TryRequiredTime(element, "atUtc", out var at))
        { return false; }
        failure = new InstallFailureInfo(failureClass, code, at);
        return true;
    }

    private static bool TryInstallLaunch(JsonElement pending, out InstallLaunchInfo? launch)
    {
        launch = null;
        if (!IsPresent(pending, "installLaunch", out var element)) { return true; }
        // Mode must be one of the three exact lower-case strings. "Now" or "later" makes the
        // pending entry, and so the whole file, invalid.
        if (element.ValueKind != JsonValueKind.Object
            || !TryRequiredString(element, "mode", out var mode)
            || mode is not ("now" or "close" or "startup")
            || !TryRequiredTime(element, "atUtc", out var at))
        { return false; }
        launch = new InstallLaunchInfo(mode, at);
        return true;
    }

    private static bool TryNotice(JsonElement root, out PendingNotice? notice)
    {
        notice = null;
        if (!IsPresent(root, "notice", out var element)) { return true; }
        if (element.ValueKind != JsonValueKind.Object
            || !TryRequiredString(element, "kind", out var kindText) || !TryNoticeKind(kindText, out var kind)
            || !TryRequiredString(element, "version", out var versionText) || !AppVersion.TryParse(versionText, out var version)
            || !TryNullableInt(element, "code", out var code)
            || !TryRequiredString(element, "runningVersion", out var runningText) || !AppVersion.TryParse(runningText, out var runningVersion))
        { return false; }
        notice = new PendingNotice(kind, version, code, runningVersion);
        return true;
    }

    /// <summary>
    /// Unknown text maps to the cast -1, making the comparison false. Matching is exact and
    /// case-sensitive, mirroring the ToString names Serialize writes.
    /// </summary>
    private static bool TryPhase(string text, out PendingPhase phase) => (phase = text switch { "Downloading" => PendingPhase.Downloading, "Ready" => PendingPhase.Ready, "Deferred" => PendingPhase.Deferred, "InstallFailed" => PendingPhase.InstallFailed, _ => (PendingPhase)(-1) }) >= 0;
    private static bool TryFailureClass(string text, out InstallFailureClass failureClass) => (failureClass = text switch { "ExitCode" => InstallFailureClass.ExitCode, "Blocked" => InstallFailureClass.Blocked, "Unknown" => InstallFailureClass.Unknown, _ => (InstallFailureClass)(-1) }) >= 0;
    private static bool TryNoticeKind(string text, out PendingNoticeKind kind) => (kind = text switch { "InstallFailed" => PendingNoticeKind.InstallFailed, "Updated" => PendingNoticeKind.Updated, _ => (PendingNoticeKind)(-1) }) >= 0;

    /// <summary>
    /// A property set to JSON null is treated the same as a missing one, so every optional field
    /// accepts either form.
    /// </summary>
    private static bool IsPresent(JsonElement parent, string name, out JsonElement element)
        => parent.TryGetProperty(name, out element) && element.ValueKind != JsonValueKind.Null;

    private static bool TryRequiredString(JsonElement parent, string name, out string? value)
    {
        value = null;
        // Fails when the property is missing, null or not a string, such as a number.
        return IsPresent(parent, name, out var element) && element.ValueKind == JsonValueKind.String && (value = element.GetString()) is not null;
    }

    private static bool TryNullableString(JsonElement parent, string name, out string? value)
    {
        value = null;
        if (!IsPresent(parent, name, out var element)) { return true; }
        if (element.ValueKind != JsonValueKind.String) { return false; }
        value = element.GetString();
        return true;
    }

    private static bool TryInt(JsonElement parent, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractional numbers such as 1.5 and for values outside the Int32
        // range, so both count as malformed.
        return IsPresent(parent, name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
    }

    private static bool TryLong(JsonElement parent, string name, out long value)
    {
        value = 0;
        return IsPresent(parent, name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out value);
    }

    private static bool TryBoundedInt(JsonElement parent, string name, int max, out int value)
    {
        value = 0;
        // A missing value yields true with 0. A present value must be an integer from 0 to max;
        // for example, failedAttempts 3 fails.
        return !IsPresent(parent, name, out _) || (TryInt(parent, name, out value) && value >= 0 && value <= max);
    }

    private static bool TryNullableInt(JsonElement parent, string name, out int? value)
    {
        value = null;
        if (!IsPresent(parent, name, out _)) { return true; }
        // Present but not an integer fails, rather than being read as null.
        if (!TryInt(parent, name, out var number)) { return false; }
        value = number;
        return true;
    }

    private static bool TryBool(JsonElement parent, string name, out bool value)
    {
        value = false;
        if (!IsPresent(parent, name, out var element)) { return true; }
        // String forms such as "true" are rejected; only JSON literals count.
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { return false; }
        value = element.GetBoolean();
        return true;
    }

    private static bool TryNullableTime(JsonElement parent, string name, out DateTimeOffset? value)
    {
        value = null;
        if (!IsPresent(parent, name, out _)) { return true; }
        if (!TryRequiredTime(parent, name, out var time)) { return false; }
        value = time;
        return true;
    }

    private static bool TryRequiredTime(JsonElement parent, string name, out DateTimeOffset value)
    {
        value = default;
        // Requires a string. RoundtripKind keeps the written offset, so the "+00:00" values from
        // WriteTime read back as the same instant.
        return TryRequiredString(parent, name, out var text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
    }
}

/// <summary>
/// Pairs a failure class with an optional numeric code, the same pair that InstallFailureInfo
/// carries here alongside its time.
/// </summary>
public sealed record InstallFailureDetail(InstallFailureClass Class, int? Code);
