using System;
using System.Globalization;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>
/// The pure half of <see cref="WebDAVLite.ProbeAlt(string?, System.Threading.CancellationToken)"/>: turning an HTTP status
/// code and a header into a <see cref="WebDavProbeFailure"/> and a <c>DateTimeOffset</c>. Kept free of I/O so
/// it can be tested without a server or a <c>HttpWebResponse</c> object.
/// </summary>
public static class WebDavProbeClassifier
{
    public static WebDavProbeFailure Classify(int? httpStatusCode, bool cancelled)
    {
        // Cancellation wins over any status code that arrived with it.
        if (cancelled) return WebDavProbeFailure.Cancelled;
        // No status means no HTTP response at all, so the server counts as unreachable.
        if (httpStatusCode is null) return WebDavProbeFailure.Unreachable;
        return httpStatusCode.Value switch
        {
            (int)System.Net.HttpStatusCode.Unauthorized => WebDavProbeFailure.Unauthorized,
            (int)System.Net.HttpStatusCode.Forbidden => WebDavProbeFailure.Unauthorized,
            (int)System.Net.HttpStatusCode.ProxyAuthenticationRequired => WebDavProbeFailure.Unauthorized,
            (int)System.Net.HttpStatusCode.NotFound => WebDavProbeFailure.None,
            _ => WebDavProbeFailure.ServerError,
        };
    }

    public static DateTimeOffset? ParseLastModified(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue)) return null;
        var trimmed = headerValue.Trim();
        var comma = trimmed.IndexOf(',');
        // Drops a leading weekday such as "Tue," so the name is not checked against the date.
        if (comma >= 0) trimmed = trimmed[(comma + 1)..].Trim();
        if (!DateTimeOffset.TryParseExact(trimmed, LastModifiedFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)) return null;
        return parsed;
    }

    /// <summary>
    /// "d" also accepts two-digit days, so "05 Mar" and "5 Mar" both parse; only English month
    /// abbreviations match.
    /// </summary>
    private static readonly string[] LastModifiedFormats = { "d MMM yyyy HH:mm:ss 'GMT'", "d MMM yyyy HH:mm:ss 'UT'", "d MMM yyyy HH:mm:ss 'Z'" };
}
