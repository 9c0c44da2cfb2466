/*
 * Derives per-install-folder names for the updater helper: a normalised folder string, a
 * session-local mutex name and a matching activation event name. NormalizeFolder makes different
 * spellings of one folder agree. It resolves the full path, expands short names through
 * GetLongPathNameW, trims trailing backslashes and uppercases through LCMapStringEx. MutexName
 * hashes that string with SHA-256, and ActivateEventName appends a suffix to the mutex name. Any
 * two processes that pass the same folder therefore get identical names.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace jalsaTix.Updater.Shared;

public static class UpdaterNames
{
    public const string HelperFileName = "jalsaTix.Updater.exe";
    public const string HelperFolderName = "helper";
    public const string SkipPendingUpdateArgument = "--jalsatix-skip-pending-update";
    private const string MutexPrefix = "Local\\jalsaTix.Updater.";

    /// <summary>
    /// Example: "c:\apps\jalsaTix\" becomes "C:\APPS\JALSATIX". A drive root such as "C:\" ends as
    /// "C:" because every trailing backslash is trimmed.
    /// </summary>
    public static string NormalizeFolder(string installFolder)
        => UpperInvariantBySystem(ToLongForm(Path.GetFullPath(installFolder)).TrimEnd('\\'));

    /// <summary>
    /// The Local\ prefix keeps the mutex per session. Only the first 8 hash bytes are used, giving
    /// Local\jalsaTix.Updater. plus 16 hex characters.
    /// </summary>
    public static string MutexName(string installFolder)
    {
        byte[] hash;
        using (var sha256 = SHA256.Create())
            hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(NormalizeFolder(installFolder)));

        var builder = new StringBuilder(16);
        // Each byte prints as two lowercase, zero-padded hex digits, for example 0x0A as "0a". The
        // result does not depend on the current culture.
        for (var i = 0; i < 8; i++)
            builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));

        return MutexPrefix + builder;
    }

    /// <summary>
    /// Built from the mutex name, so the event and the mutex for one folder always share the same
    /// hashed stem.
    /// </summary>
    public static string ActivateEventName(string installFolder)
        => MutexName(installFolder) + ".Activate";

    private static string ToLongForm(string path)
    {
        var buffer = new StringBuilder(260);
        // When the buffer is too small, GetLongPathNameW returns the size it needs, so the buffer
        // is regrown to that size and the call is made once more.
        var length = NativeNames.GetLongPathNameW(path, buffer, buffer.Capacity);
        if (length > buffer.Capacity)
        {
            buffer = new StringBuilder(length);
            length = NativeNames.GetLongPathNameW(path, buffer, buffer.Capacity);
        }

        // A zero result, for example for a path that does not exist, or a size that still does not
        // fit, falls back to the unexpanded path.
        return length is > 0 && length <= buffer.Capacity ? buffer.ToString() : path;
    }

    private static string UpperInvariantBySystem(string text)
    {
        if (text.Length == 0)
            return text;

        // The destination holds exactly text.Length characters, so a mapping that would change the
        // length cannot fit.
        var buffer = new StringBuilder(text.Length);
        var length = NativeNames.LCMapStringEx(
            string.Empty,
            NativeNames.LcMapUppercase,
            text,
            text.Length,
            buffer,
            buffer.Capacity,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);

        // Any result other than a same-length mapping, including a failure returning 0, falls back
        // to ToUpperInvariant.
        return length == text.Length ? buffer.ToString(0, length) : text.ToUpperInvariant();
    }

    private static class NativeNames
    {
        internal const uint LcMapUppercase = 0x00000200;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetLongPathNameW(string shortPath, StringBuilder longPath, int bufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int LCMapStringEx(
            string localeName,
            uint mapFlags,
            string source,
            int sourceLength,
            StringBuilder destination,
            int destinationLength,
            IntPtr versionInformation,
            IntPtr reserved,
            IntPtr sortHandle);
    }
}
