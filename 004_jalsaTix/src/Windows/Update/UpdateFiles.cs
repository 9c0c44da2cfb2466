using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

internal static class UpdateFiles
{
    public static readonly string[] UpdateFilePatterns =
    [
        "*.msi",
        "*.partial",
        "install-plan.json",
        "install-result.json",
        "install-*.log"
    ];

    public static void DeleteAll(string updatesDirectory)
    {
        DeleteMatching(updatesDirectory, UpdateFilePatterns, Array.Empty<string>());
    }

    public static void DeleteMatching(string directory, IEnumerable<string> patterns, IReadOnlyCollection<string> keepNames)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (var pattern in patterns)
            {
                foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                {
                    if (keepNames.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    TryDelete(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log("cleanup failed: " + exception.GetType().Name);
        }
    }

    public static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log("delete failed: " + exception.GetType().Name);
        }
    }

    public static InstallerFileCheck CheckInstaller(string updatesDirectory, UpdatePendingState pending)
    {
        var path = Path.Combine(updatesDirectory, pending.FileName);

        try
        {
            if (!File.Exists(path))
            {
                return InstallerFileCheck.Missing;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            return stream.Length == pending.Size && string.Equals(hash, pending.Sha256, StringComparison.OrdinalIgnoreCase)
                ? InstallerFileCheck.Ok
                : InstallerFileCheck.Mismatch;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log("installer check io failed: " + exception.GetType().Name);
            return InstallerFileCheck.Mismatch;
        }
    }

    private static void Log(string message)
    {
#if DEBUG
        UpdateLog.Write(message);
#endif
    }
}
