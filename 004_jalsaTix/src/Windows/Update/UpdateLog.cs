using System.Diagnostics;
using System.Globalization;

namespace jalsaTix.Windows.Update;

/// <summary>Diagnostic trace of the update files and state (debug output).</summary>
internal static class UpdateLog
{
    public static void Write(string message) => Trace("[Update.Windows] ", message);

    internal static void Trace(string prefix, string message)
    {
        try
        {
            Debug.WriteLine(prefix + DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message);
        }
        catch
        {
            // Диагностика не должна прерывать работу.
        }
    }
}

/// <summary>Diagnostic trace of the exit sequence (window close, update exit decision).</summary>
internal static class UpdateExitLog
{
    public static void Write(string message) => UpdateLog.Trace("[Update.Exit] ", message);
}
