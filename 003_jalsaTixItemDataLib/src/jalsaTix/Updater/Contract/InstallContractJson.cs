/*
 * Reads, validates and writes two small JSON documents, an install plan and an install result,
 * using DataContractJsonSerializer over the data-contract classes below. Each read goes through a
 * reader capped at 64 KiB, then deserialization, then field validation. Expected I/O and format
 * errors give null instead of an exception, and plan reads also give a short error code. Writes go
 * to a temporary file beside the target, which is flushed to disk and then swapped in.
 * TryTakeResult reads a result once and deletes the file, and the mode and outcome string sets are
 * shared by plan and result validation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace jalsaTix.Updater.Contract;

public static class InstallContractJson
{
    public const string PlanFileName = "install-plan.json";
    public const string ResultFileName = "install-result.json";

    /// <summary>
    /// Upper bound for a plan or result file, 64 * 1024 = 65536 bytes; a larger file is treated as
    /// unreadable.
    /// </summary>
    private const long MaxFileBytes = 64L * 1024;
    /// <summary>
    /// Largest accepted installer size, 2147483648 bytes (2 GiB); ValidateInstaller also requires
    /// at least 1 byte.
    /// </summary>
    private const long MaxInstallerSize = 2147483648L;
    private const int MaxPathLength = 520;
    /// <summary>
    /// Inclusive range 0..10 for plan.SkipSeconds.
    /// </summary>
    private const int MaxSkipSeconds = 10;
    /// <summary>
    /// Upper bound for the fake exit code, also used by IsValidVersion as the maximum value of each
    /// segment.
    /// </summary>
    private const int MaxFakeExitCode = 65535;
    private const int MaxFakeSeconds = 120;
    /// <summary>
    /// Fixed UTC pattern with a literal Z; FormatTime and TryParseTime share it, so a written time
    /// parses back.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>Читает и проверяет план; error — машинный код либо пустая строка.</summary>
    public static InstallPlan? ReadPlan(string path, out string error)
    {
        error = string.Empty;
        // A missing, unreadable, oversized or truncated file all become null here and are reported
        // as "file".
        var bytes = ReadBounded(path);
        if (bytes == null)
        {
            error = "file";
            return null;
        }
        var plan = Deserialize<InstallPlan?>(bytes);
        if (plan == null)
        {
            error = "json";
            return null;
        }
        // ValidatePlan returns the code of the first failing check, or an empty string when the
        // plan passes.
        error = ValidatePlan(plan);
        return error.Length == 0 ? plan : null;
    }

    public static void WritePlan(InstallPlan plan, string path)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        WriteAtomic(path, Serialize(plan));
    }

    /// <summary>Чтение без удаления. null — отсутствует или битый.</summary>
    public static InstallResult? ReadResult(string path)
    {
        var bytes = ReadBounded(path);
        if (bytes == null) return null;
        var result = Deserialize<InstallResult?>(bytes);
        // A result that deserializes but breaks the field rules is reported the same way as a
        // missing one.
        return result != null && IsValidResult(result) ? result : null;
    }

    /// <summary>
    /// Забор с удалением: true — файла не было либо он прочитан и удалён (негодный тоже удаляется);
    /// false — файл есть, но прочитать или удалить его не удалось. result, когда true: null — файла
    /// не было или он испорчен.
    /// </summary>
    public static bool TryTakeResult(string path, out InstallResult? result)
    {
        result = null;
        byte[]? bytes;
        try
        {
            // A missing file counts as success with a null result, so callers can poll without
            // treating absence as an error.
            if (!File.Exists(path)) return true;
            bytes = ReadBoundedOrThrow(path, out bool tooLarge);
            // An oversized file is not parsed but is still deleted below, so the call returns true
            // with a null result.
            if (tooLarge) bytes = null;
            // Deletion comes before parsing, so a corrupt file is removed as well and is never
            // taken twice.
            File.Delete(path);
        }
        catch (Exception ex)
        {
            // Only expected file-system errors map to false, and the file may still be present for
            // a retry; other exceptions propagate.
            if (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                return false;
            throw;
        }
        var parsed = bytes == null ? null : Deserialize<InstallResult?>(bytes);
        result = parsed != null && IsValidResult(parsed) ? parsed : null;
        return true;
    }

    public static void WriteResult(InstallResult result, string path)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        WriteAtomic(path, Serialize(result));
    }

    public static string FormatTime(DateTime value)
    {
        // A Local or Unspecified value is converted to UTC first, with Unspecified treated as
        // local, then printed in the invariant culture.
        return value.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    public static bool TryParseTime(string? text, out DateTime value)
    {
        // Only text that exactly matches TimeFormat passes, and null fails; the flags make the
        // parsed value's Kind Utc.
        return DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
    }

    /// <summary>ProductVersion: ровно четыре числа 0..65535 через точку, лидирующих нулей быть не должно.</summary>
    public static bool IsValidVersion(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Split keeps empty parts, so "1..2.3" or a trailing dot produces an empty segment that is
        // rejected below.
        string[] parts = text!.Split('.');
        if (parts.Length != 4) return false;
        foreach (string segment in parts)
        {
            if (segment.Length < 1 || segment.Length > 5 || (segment.Length > 1 && segment[0] == '0'))
                return false;
            int value = 0;
            foreach (char ch in segment)
            {
                if (ch < '0' || ch > '9') return false;
                // Digits are parsed by hand, so signs and whitespace are refused.
                value = value * 10 + (ch - '0');
            }
            // Example: a segment of 65535 passes, 65536 fails.
            if (value > MaxFakeExitCode) return false;
        }
        return true;
    }

    private static string ValidatePlan(InstallPlan plan)
    {
        if (plan.Format != InstallPlan.CurrentFormat) return "format";
        if (!InstallModes.IsValid(plan.Mode)) return "mode";
        string appError = ValidateApp(plan.App);
        if (appError.Length != 0) return appError;
        string installerError = ValidateInstaller(plan.Installer);
        if (installerError.Length != 0) return installerError;
        if (!IsValidVersion(plan.CurrentVersion)) return "currentVersion";
        if (!IsValidVersion(plan.TargetVersion)) return "targetVersion";
        if (plan.SkipSeconds < 0 || plan.SkipSeconds > MaxSkipSeconds) return "skipSeconds";
        string dirError = ValidateSameDirectory(plan);
        if (dirError.Length != 0) return dirError;
        // Fake is optional; when present, exitCode must be 0..65535 and seconds 0..120.
        if (plan.Fake != null && (plan.Fake.ExitCode < 0 || plan.Fake.ExitCode > MaxFakeExitCode
            || plan.Fake.Seconds < 0 || plan.Fake.Seconds > MaxFakeSeconds))
            return "fake";
        return string.Empty;
    }

    private static string ValidateApp(InstallPlanApp? app)
    {
        // A missing app object and a non-positive Pid or StartTimeUtcTicks all fail with the same
        // code.
        if (app == null || app.Pid <= 0 || app.StartTimeUtcTicks <= 0) return "app";
        // The folder must end with a backslash, so the prefix test below matches whole folder
        // names: C:\App\ is not a prefix of C:\Apple\a.exe.
        if (!IsValidAbsolutePath(app.InstallFolder) || !app.InstallFolder!.EndsWith("\\", StringComparison.Ordinal))
            return "app.installFolder";
        // Exe must lie under InstallFolder (case-insensitive, subfolders allowed), be longer than
        // it and not end with a backslash; example: C:\App\ with C:\App\bin\a.exe passes.
        if (!IsValidAbsolutePath(app.Exe) || app.Exe!.Length <= app.InstallFolder!.Length
            || !app.Exe.StartsWith(app.InstallFolder!, StringComparison.OrdinalIgnoreCase)
            || app.Exe.EndsWith("\\", StringComparison.Ordinal))
            return "app.exe";
        return string.Empty;
    }

    private static string ValidateInstaller(InstallPlanInstaller? installer)
    {
        if (installer == null || installer.Size < 1 || installer.Size > MaxInstallerSize) return "installer";
        if (!IsValidSha256(installer.Sha256)) return "installer.sha256";
        return string.Empty;
    }

    private static string ValidateSameDirectory(InstallPlan plan)
    {
        string?[] paths =
        {
            plan.Installer == null ? null : plan.Installer.Path,
            plan.MsiLog,
            plan.Result,
            plan.UpdaterLog,
        };
        // Field names reported on failure, index-aligned with paths.
        string[] fields = { "installer.path", "msiLog", "result", "updaterLog" };
        string? directory = null;
        for (int i = 0; i < paths.Length; i++)
        {
            if (!IsValidAbsolutePath(paths[i]) || paths[i]!.EndsWith("\\", StringComparison.Ordinal))
                return fields[i];
            // The directory is everything before the last backslash, so C:\Upd\a.msi gives C:\Upd;
            // all four paths must share it, compared case-insensitively, and the first mismatch
            // names its field.
            string dir = paths[i]!.Substring(0, paths[i]!.LastIndexOf('\\'));
            if (directory == null) directory = dir;
            else if (!string.Equals(directory, dir, StringComparison.OrdinalIgnoreCase))
                return fields[i];
        }
        return string.Empty;
    }

    /// <summary>Абсолютный локальный путь без сетевых/устройственных префиксов и без сегментов . и ..</summary>
    private static bool IsValidAbsolutePath(string? path)
    {
        // Path length must be 3..520 characters.
        if (string.IsNullOrEmpty(path) || path!.Length > MaxPathLength || path.Length < 3) return false;
        // The path must begin with a drive form such as C:\, which rules out UNC and device
        // prefixes that start with backslashes.
        if (!IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return false;
        // The loop starts at index 2, so the drive colon is skipped; any later colon, forward
        // slash, control character, wildcard or redirect character fails.
        for (int i = 2; i < path.Length; i++)
        {
            char ch = path[i];
            if (ch < 32 || ch == '<' || ch == '>' || ch == '"' || ch == '|' || ch == '?' || ch == '*'
                || ch == ':' || ch == '/')
                return false;
        }
        // Only the last segment may be empty, which lets a trailing backslash through; C:\a\\b and
        // C:\a\..\b fail, while C:\ alone gives one empty segment and passes.
        string[] segments = path.Substring(3).Split('\\');
        for (int i = 0; i < segments.Length; i++)
        {
            bool last = i == segments.Length - 1;
            if (segments[i] == ".." || segments[i] == "." || (segments[i].Length == 0 && !last)) return false;
        }
        return true;
    }

    private static bool IsAsciiLetter(char ch)
    {
        return (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');
    }

    private static bool IsValidSha256(string? value)
    {
        // Exactly 64 hex digits are required, in either case.
        if (value == null || value.Length != 64) return false;
        foreach (char ch in value)
        {
            bool digit = ch >= '0' && ch <= '9';
            bool hex = (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
            if (!digit && !hex) return false;
        }
        return true;
    }

    /// <summary>msiExitCode есть ровно при msiexecExited, win32Error допустим только при msiexecNotStarted; даты — строгий формат.</summary>
    private static bool IsValidResult(InstallResult result)
    {
        if (result.Format != InstallResult.CurrentFormat) return false;
        if (!IsValidVersion(result.TargetVersion)) return false;
        if (!InstallModes.IsValid(result.Mode)) return false;
        if (!InstallOutcomes.IsValid(result.Outcome)) return false;
        // Both timestamps must match TimeFormat exactly; their order is not compared.
        if (!TryParseTime(result.StartedAtUtc, out _)) return false;
        if (!TryParseTime(result.FinishedAtUtc, out _)) return false;
        bool hasMsiExit = result.Outcome == InstallOutcomes.MsiexecExited;
        bool hasWin32 = result.Outcome == InstallOutcomes.MsiexecNotStarted;
        // Example: outcome skipped with msiExitCode 0 fails, and msiexecNotStarted without
        // win32Error passes.
        if (hasMsiExit != result.MsiExitCode.HasValue) return false;
        if (!hasWin32 && result.Win32Error.HasValue) return false;
        return true;
    }

    private static byte[] ReadBoundedOrThrow(string path, out bool tooLarge)
    {
        tooLarge = false;
        // Sharing ReadWrite and Delete lets another process keep writing or deleting the file
        // while it is being read.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        {
            // The size check runs before allocation, so the int cast below never exceeds 65536.
            if (stream.Length > MaxFileBytes)
            {
                tooLarge = true;
                return null;
            }
            byte[] buffer = new byte[(int)stream.Length];
            int total = 0;
            while (total < buffer.Length)
            {
                int n = stream.Read(buffer, total, buffer.Length - total);
                // A zero read before the buffer is full means the file shrank; callers map this
                // IOException to null or false.
                if (n <= 0) throw new IOException("Файл оборван при чтении.");
                total += n;
            }
            return buffer;
        }
    }

    private static byte[] ReadBounded(string path)
    {
        try
        {
            return ReadBoundedOrThrow(path, out bool _);
        }
        catch (Exception ex)
        {
            // Expected file-system failures, including a missing file, become null; anything else
            // is rethrown.
            if (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                return null;
            throw;
        }
    }

    private static T? Deserialize<T>(byte[] bytes) where T : class
    {
        try
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                // The requested type maps JSON keys through the DataMember names.
                object obj = new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                return obj as T;
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON and out-of-range numbers become null instead of throwing.
            if (ex is SerializationException || ex is FormatException || ex is ArgumentException
                || ex is InvalidOperationException || ex is OverflowException)
                return null;
            throw;
        }
    }

    private static byte[] Serialize(object value)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // Serialization uses the runtime type, and members are written in their DataMember
            // Order.
            new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
            return stream.ToArray();
        }
    }

    private static void WriteAtomic(string path, byte[] content)
    {
        // The parent folder is created if needed; a bare file name has no folder and lands in the
        // current directory.
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // The temporary file sits beside the target, so Replace or Move stays within the same
        // folder.
        string temp = path + ".tmp";
        try
        {
            // FileMode.Create overwrites a temporary file left behind by an earlier failed write.
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(content, 0, content.Length);
                // Flush(true) forces the bytes to disk before the target is swapped.
                stream.Flush(true);
            }
            // Replace swaps out an existing target without keeping a backup; Move is used when
            // there is no target yet.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is the one rethrown.
            try { File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}

/// <summary>
/// Mode strings for plans and results; matching is exact and case-sensitive, and null is invalid.
/// </summary>
public static class InstallModes
{
    public const string Now = "now";
    public const string Close = "close";
    public const string Startup = "startup";

    public static bool IsValid(string mode)
    {
        return mode == Now || mode == Close || mode == Startup;
    }
}

/// <summary>
/// Identifies the running application; ValidateApp requires a positive Pid and StartTimeUtcTicks
/// and an exe path inside installFolder.
/// </summary>
[DataContract]
public sealed class InstallPlanApp
{
    [DataMember(Name = "pid", Order = 0)] public int Pid { get; set; }
    [DataMember(Name = "startTimeUtcTicks", Order = 1)] public long StartTimeUtcTicks { get; set; }
    [DataMember(Name = "exe", Order = 2)] public string Exe { get; set; }
    [DataMember(Name = "installFolder", Order = 3)] public string InstallFolder { get; set; }
}

/// <summary>
/// Installer description; size must be 1..2 GiB, sha256 must be 64 hex digits, and the path must
/// share a folder with the log and result paths.
/// </summary>
[DataContract]
public sealed class InstallPlanInstaller
{
    [DataMember(Name = "path", Order = 0)] public string Path { get; set; }
    [DataMember(Name = "size", Order = 1)] public long Size { get; set; }
    [DataMember(Name = "sha256", Order = 2)] public string Sha256 { get; set; }
}

/// <summary>
/// Display strings carried in the plan; ValidatePlan puts no constraints on them.
/// </summary>
[DataContract]
public sealed class InstallPlanTexts
{
    [DataMember(Name = "title", Order = 0)] public string Title { get; set; }
    [DataMember(Name = "waiting", Order = 1)] public string Waiting { get; set; }
    [DataMember(Name = "installing", Order = 2)] public string Installing { get; set; }
    [DataMember(Name = "hint", Order = 3)] public string Hint { get; set; }
    [DataMember(Name = "elapsed", Order = 4)] public string Elapsed { get; set; }
    [DataMember(Name = "skip", Order = 5)] public string Skip { get; set; }
    [DataMember(Name = "activated", Order = 6)] public string Activated { get; set; }
    [DataMember(Name = "ok", Order = 7)] public string Ok { get; set; }
    [DataMember(Name = "rebootRequired", Order = 8)] public string RebootRequired { get; set; }
    [DataMember(Name = "relaunchFailed", Order = 9)] public string RelaunchFailed { get; set; }
    [DataMember(Name = "timeout", Order = 10)] public string Timeout { get; set; }
    [DataMember(Name = "launchFailed", Order = 11)] public string LaunchFailed { get; set; }
}

[DataContract]
public sealed class InstallPlanFake
{
    [DataMember(Name = "exitCode", Order = 0)] public int ExitCode { get; set; }
    [DataMember(Name = "seconds", Order = 1)] public int Seconds { get; set; }
}

/// <summary>
/// План установки (format 1), который основной процесс передаёт программе обновления.
/// </summary>
[DataContract]
public sealed class InstallPlan
{
    /// <summary>
    /// ReadPlan rejects any other format value with the error "format".
    /// </summary>
    public const int CurrentFormat = 1;

    [DataMember(Name = "format", Order = 0)] public int Format { get; set; }
    [DataMember(Name = "mode", Order = 1)] public string Mode { get; set; }
    [DataMember(Name = "app", Order = 2)] public InstallPlanApp App { get; set; }
    [DataMember(Name = "installer", Order = 3)] public InstallPlanInstaller Installer { get; set; }
    [DataMember(Name = "currentVersion", Order = 4)] public string CurrentVersion { get; set; }
    [DataMember(Name = "targetVersion", Order = 5)] public string TargetVersion { get; set; }
    [DataMember(Name = "relaunchAlways", Order = 6)] public bool RelaunchAlways { get; set; }
    [DataMember(Name = "skipSeconds", Order = 7)] public int SkipSeconds { get; set; }
    [DataMember(Name = "msiLog", Order = 8)] public string MsiLog { get; set; }
    [DataMember(Name = "result", Order = 9)] public string Result { get; set; }
    [DataMember(Name = "updaterLog", Order = 10)] public string UpdaterLog { get; set; }
    [DataMember(Name = "texts", Order = 11)] public InstallPlanTexts Texts { get; set; }
    [DataMember(Name = "fake", Order = 12)] public InstallPlanFake Fake { get; set; }
}

/// <summary>
/// Outcome strings for results; IsValid accepts each of these ten constants and nothing else,
/// case-sensitively.
/// </summary>
public static class InstallOutcomes
{
    public const string MsiexecExited = "msiexecExited";
    public const string MsiexecNotStarted = "msiexecNotStarted";
    public const string Skipped = "skipped";
    public const string AppDidNotExit = "appDidNotExit";
    public const string OtherInstance = "otherInstance";
    public const string ShuttingDown = "shuttingDown";
    public const string AppRemoved = "appRemoved";
    public const string InstallerBusy = "installerBusy";
    public const string VerifyFailed = "verifyFailed";
    public const string Timeout = "timeout";

    public static bool IsValid(string? outcome)
    {
        switch (outcome)
        {
            case MsiexecExited:
            case AppDidNotExit:
            case OtherInstance:
            case InstallerBusy:
            case MsiexecNotStarted:
            case Skipped:
            case Timeout:
            case ShuttingDown:
            case VerifyFailed:
            case AppRemoved:
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// Итог установки (format 1).
/// </summary>
[DataContract]
public sealed class InstallResult
{
    /// <summary>
    /// IsValidResult rejects any other format value.
    /// </summary>
    public const int CurrentFormat = 1;

    [DataMember(Name = "format", Order = 0)] public int Format { get; set; }
    [DataMember(Name = "targetVersion", Order = 1)] public string TargetVersion { get; set; }
    [DataMember(Name = "mode", Order = 2)] public string Mode { get; set; }
    [DataMember(Name = "outcome", Order = 3)] public string Outcome { get; set; }
    /// <summary>
    /// Nullable, so a missing exit code can be told apart from 0 when IsValidResult checks it
    /// against the outcome.
    /// </summary>
    [DataMember(Name = "msiExitCode", Order = 4)] public int? MsiExitCode { get; set; }
    [DataMember(Name = "win32Error", Order = 5)] public int? Win32Error { get; set; }
    [DataMember(Name = "activated", Order = 6)] public bool Activated { get; set; }
    [DataMember(Name = "startedAtUtc", Order = 7)] public string StartedAtUtc { get; set; }
    [DataMember(Name = "finishedAtUtc", Order = 8)] public string FinishedAtUtc { get; set; }
}
