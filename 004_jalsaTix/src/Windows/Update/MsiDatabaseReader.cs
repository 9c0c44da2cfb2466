using System.Runtime.InteropServices;
using System.Text;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Reads an installer package's identity straight from its MSI database (msi.dll), without
/// running it: ProductVersion, UpgradeCode and the test mode flag from the Property table, and
/// the Template summary property.
/// </summary>
internal static class MsiDatabaseReader
{
    private const string TestModeProperty = "JalsaTixUpdateTestMode";
    private const int PidTemplate = 7;
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;
    /// <summary>MSIDBOPEN_READONLY.</summary>
    private static readonly nint OpenReadOnly = 0;

    public static bool TryRead(string path, out MsiPackageInfo? info)
    {
        info = null;
        try
        {
            if (MsiOpenDatabaseW(path, OpenReadOnly, out var database) != ErrorSuccess)
                return false;
            try
            {
                info = new MsiPackageInfo(
                    ReadProperty(database, "ProductVersion"),
                    ReadProperty(database, "UpgradeCode"),
                    ReadTemplate(database),
                    !string.IsNullOrEmpty(ReadProperty(database, TestModeProperty)));
                return true;
            }
            finally
            {
                MsiCloseHandle(database);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static string? ReadProperty(nint database, string property)
    {
        // The property name is a fixed identifier of this file, never user input.
        var query = "SELECT `Value` FROM `Property` WHERE `Property`='" + property + "'";
        if (MsiDatabaseOpenViewW(database, query, out var view) != ErrorSuccess)
            return null;
        try
        {
            if (MsiViewExecute(view, 0) != ErrorSuccess || MsiViewFetch(view, out var record) != ErrorSuccess)
                return null;
            try
            {
                return ReadString((StringBuilder buffer, ref uint length) => MsiRecordGetStringW(record, 1, buffer, ref length));
            }
            finally
            {
                MsiCloseHandle(record);
            }
        }
        finally
        {
            MsiCloseHandle(view);
        }
    }

    private static string? ReadTemplate(nint database)
    {
        if (MsiGetSummaryInformationW(database, null, 0, out var summary) != ErrorSuccess)
            return null;
        try
        {
            return ReadString((StringBuilder buffer, ref uint length) =>
                MsiSummaryInfoGetPropertyW(summary, PidTemplate, out _, out _, nint.Zero, buffer, ref length));
        }
        finally
        {
            MsiCloseHandle(summary);
        }
    }

    private delegate uint StringReader(StringBuilder buffer, ref uint length);

    /// <summary>One retry with the size msi.dll asks for (ERROR_MORE_DATA).</summary>
    private static string? ReadString(StringReader read)
    {
        uint length = 256;
        var buffer = new StringBuilder((int)length);
        var result = read(buffer, ref length);
        if (result == ErrorMoreData)
        {
            length++;
            buffer = new StringBuilder((int)length);
            result = read(buffer, ref length);
        }

        return result == ErrorSuccess ? buffer.ToString() : null;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabaseW(string databasePath, nint persist, out nint database);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenViewW(nint database, string query, out nint view);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(nint view, nint record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(nint view, out nint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetStringW(nint record, uint field, StringBuilder value, ref uint length);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetSummaryInformationW(nint database, string? databasePath, uint updateCount, out nint summaryInfo);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiSummaryInfoGetPropertyW(
        nint summaryInfo, uint property, out uint dataType, out int integerValue, nint fileTime,
        StringBuilder value, ref uint length);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(nint handle);
}
