/*
 * Reads the Windows Sentry DSN from an AssemblyMetadataAttribute with the key
 * JalsaTixSentryDsnWindows on this assembly. It falls back to DefaultDsn when that value is
 * missing, empty or whitespace.
 */
using System.Linq;
using System.Reflection;

namespace jalsaTix.WinUI;

/// <summary>
/// Sentry DSN for the Windows app, taken from assembly metadata when present.
/// </summary>
internal static class WindowsSentryDsn
{
    private const string MetadataKey = "JalsaTixSentryDsnWindows";
    private const string DefaultDsn = "https://YOUR_SENTRY_KEY@sentry.example/YOUR_PROJECT_ID";

    public static string Value
    {
        get
        {
            // The lookup repeats on every read of Value, and the first attribute with a matching
            // key wins.
            var configured = typeof(WindowsSentryDsn).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == MetadataKey)?.Value;

            if (!string.IsNullOrWhiteSpace(configured))
                return configured;

            return DefaultDsn;
        }
    }
}
