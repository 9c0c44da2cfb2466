/*
 * Checks the JSON body of an update release and turns it into an UpdateRelease, or into one error
 * code plus the path of the field that failed. Parse parses the bytes and hands the root object to
 * ParseRoot. ParseRoot runs the checks in a fixed order and stops at the first failure, so a body
 * with several problems reports only the earliest one. Every field read goes through TryString and
 * IsPresent, so one rule holds for all fields: a JSON null counts as absent and gives
 * MissingField, and a present value of the wrong type gives that field's own error.
 * UpdateReleaseVerifier calls Parse and maps these errors onto its failure categories.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Разбор тела релиза после верификации конверта. Порядок: <see cref="ReleaseError.NotJson"/> →
/// формат/продукт/контур → версия → publishedAt → старее принятого → installers → revokedKeyIds.
/// </summary>
public static class UpdateReleaseParser
{
    /// <summary>
    /// Compared with ordinal string equality, so a different letter case or surrounding spaces in
    /// the payload make the format unsupported.
    /// </summary>
    public const string Format = "jalsatix-windows-update/2";
    public const string Product = "jalsaTix";
    public const int MaxInstallers = 16;

    /// <summary>Верхняя граница размера установщика (2 ГиБ).</summary>
    public const long MaxInstallerSize = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Checked against the raw array length before any key ID is examined, so 17 valid IDs are
    /// rejected as a whole, while an empty array passes.
    /// </summary>
    private const int MaxRevokedKeys = 16;

    /// <summary>Жёсткие границы SemVer-компонентов.</summary>
    private const int MaxMajorMinor = 255;

    // Ровно 64 шестнадцатеричных знака.
    private static readonly Regex Sha256Pattern = new("\\A[0-9a-fA-F]{64}\\z", RegexOptions.CultureInvariant);

    // Строгий формат publishedAt: дробь секунды 1..7 знаков, офсет Z или ±hh:mm.
    private static readonly Regex PublishedAtPattern = new(
        "\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})\\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Разбирает подписанные байты (UTF-8). Причину отказа даёт <see cref="ReleaseError"/>.
    /// <paramref name="expectedContour"/> — ожидаемый контур; <paramref name="lastAcceptedPublishedAt"/>=
    /// <see langword="null"/> выключает проверку «не старее принятого».
    /// </summary>
    public static ReleaseParseResult Parse(ReadOnlySpan<byte> payloadUtf8, UpdateContour expectedContour,
        DateTimeOffset? lastAcceptedPublishedAt)
    {
        // A null document and a root that is not an object, such as a top-level array, are both
        // reported as NotJson before any field is read.
        using var doc = UpdateJsonText.TryParse(payloadUtf8);
        if (doc is null || doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return Fail(ReleaseError.NotJson);
        }

        // These two exception types are turned into NotJson wherever they arise in the field
        // checks; any other exception type still propagates.
        try
        {
            return ParseRoot(doc.RootElement, expectedContour, lastAcceptedPublishedAt);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException)
        {
            return Fail(ReleaseError.NotJson);
        }
    }

    private static ReleaseParseResult ParseRoot(System.Text.Json.JsonElement root, UpdateContour expectedContour,
        DateTimeOffset? lastAccepted)
    {
        var header = CheckHeader(root, expectedContour);
        if (header is not null)
        {
            return header;
        }

        if (!TryVersion(root, out var version, out var versionError))
        {
            return versionError!;
        }

        if (!TryPublishedAt(root, out var publishedAt, out var publishedError))
        {
            return publishedError!;
        }

        // The comparison is strict, so a release whose instant equals the last accepted one
        // passes; DateTimeOffset compares instants, so the earlier UTC conversion does not change
        // the outcome.
        if (lastAccepted is { } floor && publishedAt < floor)
        {
            return Fail(ReleaseError.OlderThanAccepted, "publishedAt");
        }

        var installersError = TryInstallers(root, out var installers);
        if (installersError is not null)
        {
            return installersError;
        }

        var revokedError = TryRevoked(root, out var revoked);
        if (revokedError is not null)
        {
            return revokedError;
        }

        // installers and revoked cannot be null here, because both helpers assign a new list
        // before they can return.
        return new ReleaseParseResult(new UpdateRelease(expectedContour, version, publishedAt, installers!, revoked!),
            ReleaseError.None, null);
    }

    private static ReleaseParseResult? CheckHeader(System.Text.Json.JsonElement root, UpdateContour expectedContour)
    {
        // An absent or null field gives MissingField; a present value of another type, such as a
        // number, is reported as an unsupported format instead.
        if (!TryString(root, "format", out var format, out var formatMissing))
        {
            return Fail(formatMissing ? ReleaseError.MissingField : ReleaseError.UnsupportedFormat, "format");
        }

        // format обязателен и должен быть ровно Format.
        if (format != Format)
        {
            return Fail(ReleaseError.UnsupportedFormat, "format");
        }

        if (!TryString(root, "product", out var product, out var productMissing))
        {
            return Fail(productMissing ? ReleaseError.MissingField : ReleaseError.WrongProduct, "product");
        }

        if (product != Product)
        {
            return Fail(ReleaseError.WrongProduct, "product");
        }

        if (!TryString(root, "contour", out var contourName, out var contourMissing))
        {
            return Fail(contourMissing ? ReleaseError.MissingField : ReleaseError.WrongContour, "contour");
        }

        // A contour name the parser does not recognise and a valid contour other than the expected
        // one give the same WrongContour error.
        if (!UpdateContours.TryParseJsonName(contourName, out var contour) || contour != expectedContour)
        {
            return Fail(ReleaseError.WrongContour, "contour");
        }

        return null;
    }

    private static bool TryVersion(System.Text.Json.JsonElement root, out AppVersion version,
        out ReleaseParseResult? error)
    {
        version = default;
        error = null;
        if (!TryString(root, "version", out var text, out var missing))
        {
            error = Fail(missing ? ReleaseError.MissingField : ReleaseError.InvalidField, "version");
            return false;
        }

        // On top of whatever AppVersion.TryParse accepts, a major or minor part above 255 is
        // rejected; the patch part is not bounded here.
        if (!AppVersion.TryParse(text, out version) || version.Major > MaxMajorMinor || version.Minor > MaxMajorMinor)
        {
            error = Fail(ReleaseError.InvalidField, "version");
            return false;
        }

        return true;
    }

    private static bool TryPublishedAt(System.Text.Json.JsonElement root, out DateTimeOffset publishedAt,
        out ReleaseParseResult? error)
    {
        publishedAt = default;
        error = null;
        if (!TryString(root, "publishedAt", out var text, out var missing))
        {
            error = Fail(missing ? ReleaseError.MissingField : ReleaseError.InvalidField, "publishedAt");
            return false;
        }

        // Строгий формат сверх семантического парсинга: явный офсет и ≤7 знаков дроби.
        if (!PublishedAtPattern.IsMatch(text) ||
            !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out publishedAt))
        {
            // Reached both when the text breaks the pattern and when it matches the pattern but
            // names an impossible moment, such as month 13, which the pattern alone lets through.
            error = Fail(ReleaseError.InvalidField, "publishedAt");
            return false;
        }

        // Converts the value to offset zero while keeping the same instant; for example, a time
        // written with +03:00 is moved back three hours.
        publishedAt = publishedAt.ToUniversalTime();
        return true;
    }

    /// <summary>Массив из 1..16 записей установщика; записи неизвестных архитектур пропускаются.</summary>
    private static ReleaseParseResult? TryInstallers(System.Text.Json.JsonElement root, out List<UpdateInstallerEntry>? installers)
    {
        // The list is created before validation starts, so the out value is non-null even when a
        // failure is returned.
        installers = new List<UpdateInstallerEntry>();
        if (!IsPresent(root, "installers", out var element))
        {
            return Fail(ReleaseError.MissingField, "installers");
        }

        // Ровно массив 1..16 и только он.
        if (element.ValueKind != System.Text.Json.JsonValueKind.Array || element.GetArrayLength() is < 1 or > MaxInstallers)
        {
            return Fail(ReleaseError.InvalidField, "installers");
        }

        // The index counts every element, including skipped ones, so an error path such as
        // installers[2] points at the element's real position.
        var index = 0;
        foreach (var item in element.EnumerateArray())
        {
            var path = $"installers[{index++}]";
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return Fail(ReleaseError.InvalidField, path);
            }

            var entryError = TryInstaller(item, path, installers, out var entry);
            if (entryError is not null)
            {
                return entryError;
            }

            if (entry is not null)
            {
                installers.Add(entry);
            }
        }

        // This happens when every element named an unsupported architecture: for example, three
        // entries with unknown architectures all pass the loop but leave the list empty.
        if (installers.Count == 0)
        {
            return Fail(ReleaseError.NoInstallers, "installers");
        }

        return null;
    }

    private static ReleaseParseResult? TryInstaller(System.Text.Json.JsonElement item, string path,
        List<UpdateInstallerEntry> existing, out UpdateInstallerEntry? entry)
    {
        entry = null;
        if (!TryString(item, "architecture", out var rawArchitecture, out var archMissing))
        {
            return Fail(archMissing ? ReleaseError.MissingField : ReleaseError.InvalidField, path + ".architecture");
        }

        // Неподдерживаемые архитектуры — пропустить без ошибки.
        PackageArchitecture architecture;
        switch (rawArchitecture)
        {
            case "x64":
                architecture = PackageArchitecture.X64;
                break;
            case "arm64":
                architecture = PackageArchitecture.Arm64;
                break;
            default:
                return null;
        }

        // Only entries already accepted are searched, so repeated unknown architectures never
        // count as duplicates. This check runs before the entry's other fields are read, so a
        // second x64 entry fails here even if its own fields are malformed.
        if (existing.Exists(other => other.Architecture == architecture))
        {
            return Fail(ReleaseError.DuplicateArchitecture, path + ".architecture");
        }

        if (!TryString(item, "fileName", out var fileName, out var fileMissing))
        {
            return Fail(fileMissing ? ReleaseError.MissingField : ReleaseError.InvalidField, path + ".fileName");
        }

        if (!UpdatePackageLocator.IsValidInstallerFileName(fileName))
        {
            return Fail(ReleaseError.InvalidField, path + ".fileName");
        }

        if (!IsPresent(item, "size", out var sizeElement))
        {
            return Fail(ReleaseError.MissingField, path + ".size");
        }

        // Не число или число вне 1..MaxInstallerSize — порча.
        if (sizeElement.ValueKind != System.Text.Json.JsonValueKind.Number || !sizeElement.TryGetInt64(out var size) ||
            size is < 1 or > MaxInstallerSize)
        {
            // TryGetInt64 also fails for fractional values and for values beyond the range of
            // long, so 1.5 and 1e30 end up here. Both bounds are inclusive: exactly 2147483648
            // bytes is accepted, and one byte more is not.
            return Fail(ReleaseError.InvalidField, path + ".size");
        }

        if (!TryString(item, "sha256", out var sha256, out var shaMissing))
        {
            return Fail(shaMissing ? ReleaseError.MissingField : ReleaseError.InvalidField, path + ".sha256");
        }

        // The pattern allows either letter case, and the hash is stored in the entry exactly as
        // written, with no case change.
        if (!Sha256Pattern.IsMatch(sha256))
        {
            return Fail(ReleaseError.InvalidField, path + ".sha256");
        }

        entry = new UpdateInstallerEntry(architecture, fileName, size, sha256);
        return null;
    }

    /// <summary>Опциональный массив: отсутствует → пусто; присутствует — обязательно массив ≤16 Key IDs.</summary>
    private static ReleaseParseResult? TryRevoked(System.Text.Json.JsonElement root, out List<string>? revoked)
    {
        revoked = new List<string>();
        // An absent or null field gives an empty list and success.
        if (!IsPresent(root, "revokedKeyIds", out var element))
        {
            return null;
        }

        if (element.ValueKind != System.Text.Json.JsonValueKind.Array || element.GetArrayLength() > MaxRevokedKeys)
        {
            return Fail(ReleaseError.InvalidField, "revokedKeyIds");
        }

        var index = 0;
        foreach (var item in element.EnumerateArray())
        {
            // A non-string item is passed on as null, so whether it is rejected is decided by
            // IsValidKeyId. Duplicate IDs are not rejected here; UpdateReleaseVerifier removes
            // them later with an ordinal Distinct.
            var rawId = item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString() : null;
            if (!UpdateTrustedKeys.IsValidKeyId(rawId))
            {
                // Unlike in the installers loop, the index advances only after an item succeeds;
                // it still names the right position because the loop stops at the first failure.
                return Fail(ReleaseError.InvalidField, $"revokedKeyIds[{index}]");
            }

            revoked.Add(rawId!);
            index++;
        }

        return null;
    }

    /// <summary>Поле со значением null считается отсутствующим.</summary>
    private static bool IsPresent(System.Text.Json.JsonElement parent, string name, out System.Text.Json.JsonElement element) =>
        parent.TryGetProperty(name, out element) && element.ValueKind != System.Text.Json.JsonValueKind.Null;

    private static bool TryString(System.Text.Json.JsonElement parent, string name, out string value, out bool missing)
    {
        value = null!;
        // missing is true both for an absent property and for an explicit null, which lets callers
        // report MissingField rather than a type error.
        missing = !IsPresent(parent, name, out var element);
        if (missing || element.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString()!;
        // An empty string counts as present here; each caller's own checks decide whether it is
        // acceptable.
        return value is not null;
    }

    /// <summary>
    /// A failure never carries a release, so callers read only Error and Field from it.
    /// </summary>
    private static ReleaseParseResult Fail(ReleaseError error, string? field = null) => new(null, error, field);
}
