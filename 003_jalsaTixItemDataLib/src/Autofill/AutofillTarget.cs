using System;

namespace jalsaTix.ItemDataLib.Autofill;

/// <summary>
/// Подсказки для автозаполнения, которые передаются через intent extras.
/// </summary>
public sealed record AutofillTarget(string? Website, string? PackageName)
{
    /// <summary>
    /// Синтетический URL native-приложения. Этот формат переиспользуется и сравнением записей,
    /// и unlock-окном, чтобы цель автозаполнения имела одну предсказуемую форму.
    /// </summary>
    public const string AndroidAppProtocol = "androidapp://";

    public const string ExtraUrl = "url";
    public const string ExtraPackageName = "package_name";

    /// <summary>Итоговый target-URL: сохранённый сайт выигрывает, иначе собирается app URL.</summary>
    public string? Uri => ResolveUri(Website, PackageName);

    /// <summary>
    /// Собирает target-URL, один раз описывая правило «сайт имеет приоритет над приложением»
    /// для кода, который работает с сырыми строками, а не с объектом.
    /// </summary>
    public static string? ResolveUri(string? website, string? packageName)
    {
        // The website wins even when both are set. If neither is set, the result is an empty
        // string, not null.
        if (!string.IsNullOrWhiteSpace(website)) return website;
        if (!string.IsNullOrWhiteSpace(packageName)) return AndroidAppProtocol + packageName;
        return string.Empty;
    }

    /// <summary>Складывает цель в extras намерения; вызывающий задаёт способ записи.</summary>
    public void WriteTo(Action<string, string?> putExtra)
    {
        // Both extras are always written, including null ones, so ReadFrom sees the same pair.
        ArgumentNullException.ThrowIfNull(putExtra);
        putExtra(ExtraUrl, Website);
        putExtra(ExtraPackageName, PackageName);
    }

    /// <summary>Читает цель из extras намерения; вызывающий задаёт способ чтения.</summary>
    public static AutofillTarget ReadFrom(Func<string, string?> getExtra)
    {
        ArgumentNullException.ThrowIfNull(getExtra);
        return new AutofillTarget(getExtra(ExtraUrl), getExtra(ExtraPackageName));
    }

    /// <summary>Признак того, что URI синтетический (создан из package_name), а не реальный сайт.</summary>
    public static bool IsAndroidAppUri(string? uri) =>
        !string.IsNullOrWhiteSpace(uri) &&
        uri.Trim().StartsWith(AndroidAppProtocol, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Решает, относится ли сохранённый <paramref name="itemWebSite"/> к целевому
    /// <paramref name="url"/>.
    /// </summary>
    /// <remarks>
    /// Цепочка упорядочена специально: для синтетического <c>androidapp://</c>-target
    /// разбор пакета должен выполниться до любого веб-сравнения, иначе хост
    /// этого синтетического URL приравняется к сохранённому сайту и пройдёт фильтр приложения.
    /// </remarks>
    public static bool Matches(string? itemWebSite, string? url)
    {
        if (string.IsNullOrWhiteSpace(itemWebSite) || string.IsNullOrWhiteSpace(url)) return false;

        // The app branch always returns. Falling through to the host comparison would let a
        // synthetic URL's host stand in for a package and pass as a web match.
        if (IsAndroidAppUri(url))
        {
            string? targetPackage = ExtractPackage(url);
            string? itemPackage = IsAndroidAppUri(itemWebSite) ? ExtractPackage(itemWebSite) : NormalizePackage(itemWebSite);
            // A target with nothing after the prefix never matches, not even an item that is
            // equally empty.
            return !string.IsNullOrEmpty(targetPackage) && string.Equals(targetPackage, itemPackage, StringComparison.OrdinalIgnoreCase);
        }

        // A stored app entry never matches a web target.
        if (IsAndroidAppUri(itemWebSite)) return false;

        string urlHost;
        try
        {
            // The target must be an absolute URI; a scheme-less value like "example.com" throws
            // here and yields no match. Stored sites get an https retry instead.
            urlHost = new System.Uri(url).Host;
        }
        catch (UriFormatException)
        {
            return false;
        }
        string? itemHost = GetHost(itemWebSite);
        if (string.IsNullOrEmpty(urlHost) || string.IsNullOrEmpty(itemHost))
            return false;

        return HostMatches(urlHost, itemHost);
    }

    /// <summary>Хост сохранённого сайта; запись без схемы разбирается как https-адрес.</summary>
    private static string? GetHost(string value)
    {
        var trimmed = value.Trim();
        // The host check matters: "example.com:443" parses with scheme "example.com" and an empty
        // host, so it falls through to the https retry.
        if (System.Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) && !string.IsNullOrEmpty(parsed.Host))
            return parsed.Host;
        return System.Uri.TryCreate("https://" + trimmed, UriKind.Absolute, out parsed) ? parsed.Host : null;
    }

    /// <summary>Хосты совпадают целиком или один является поддоменом другого.</summary>
    private static bool HostMatches(string urlHost, string itemHost)
    {
        // Drops the trailing dot of a fully qualified name, so "example.com." equals
        // "example.com".
        urlHost = urlHost.TrimEnd('.');
        itemHost = itemHost.TrimEnd('.');
        if (urlHost.Length == 0 || itemHost.Length == 0) return false;
        if (string.Equals(urlHost, itemHost, StringComparison.OrdinalIgnoreCase)) return true;
        // The leading dot keeps "badexample.com" from matching "example.com", while
        // "m.example.com" does match.
        if (urlHost.EndsWith("." + itemHost, StringComparison.OrdinalIgnoreCase)) return true;
        // Reverse case: target "example.com" matches stored "login.example.com". The dot
        // requirement stops a bare label like "com" from matching every stored site.
        return urlHost.Contains('.') && itemHost.EndsWith("." + urlHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"androidapp://pkg" -> "pkg"; null, если после префикса ничего нет.</summary>
    private static string? ExtractPackage(string uri)
    {
        // The caller has already confirmed the prefix on the trimmed value, case-insensitively, so
        // cutting by the prefix length is exact.
        return NormalizePackage(uri.Trim()[AndroidAppProtocol.Length..]);
    }

    /// <summary>Нормализует пакет: "pkg/" -> "pkg", пустая строка -> null.</summary>
    private static string? NormalizePackage(string value)
    {
        var normalized = value.Trim().TrimEnd('/');
        return normalized.Length == 0 ? null : normalized;
    }
}
