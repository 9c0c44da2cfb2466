using System.Diagnostics;
using jalsaTix.ItemDataLib.Vault;
using Xunit;

namespace WinUI.Tests;

/// <summary>
/// The program's start as a user starts it: 002's Main on the host's stand-in
/// (CreateMauiApp, App, CreateWindow), with JALSATIX_DATA naming its data folder.
/// </summary>
public class StartTests
{
    [Fact]
    public void EmptyDataFolder_ShowsFirstRunPage_WithNoVaultUpdate()
    {
        var data = NewDataFolder();
        var pages = new List<string>();
        Assert.Equal("jalsaTix.Views.VaultFirstRunPage", StartAndWaitForPage(data, "VaultFirstRunPage", pages));
        // An empty folder holds no v1 vault, so there is nothing to convert on the way.
        Assert.DoesNotContain(pages, page => page.Contains("VaultUpdatingPage"));
    }

    [Fact]
    public void VaultWithPin_ShowsPinLockerPage()
    {
        var data = NewDataFolder();
        // The app keeps its vault in FileSystem.AppDataDirectory/vault (the host's Data folder).
        var vault = Path.Combine(data, "Data", "vault");
        Directory.CreateDirectory(vault);
        // The SQLite provider is set as the app sets it (TestSupport's module initializer).
        var keys = new VaultKeyService(vault, new ItemDataLib.Tests.MemoryDeviceKeyStore(), new UnlockContext());
        Assert.Equal(CreateVaultResult.Created, keys.CreateVault("Start-Test-Pass-42"));
        Assert.True(keys.SetPin("1357"));

        Assert.Equal("jalsaTix.Views.PinLockerPage", StartAndWaitForPage(data, "PinLockerPage"));
    }

    [Fact]
    public void StoredLanguage_FirstPageInIt()
    {
        var data = NewDataFolder();
        // The choice as the settings picker stores it: the name it showed, here in Russian (the
        // host keeps preferences in Settings/preferences.json).
        Directory.CreateDirectory(Path.Combine(data, "Settings"));
        File.WriteAllText(Path.Combine(data, "Settings", "preferences.json"), """{"":{"language":"Китайский (упрощенный)"}}""");

        Assert.Equal("jalsaTix.Views.VaultFirstRunPage", StartAndWaitForPage(data, "VaultFirstRunPage", label: "欢迎"));
    }

    private static string NewDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalsatix-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Runs the program until it prints a page named <paramref name="expected"/> (with this label,
    /// where one is given); returns the last page printed.
    /// </summary>
    private static string StartAndWaitForPage(string dataFolder, string expected, List<string>? pages = null, string? label = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "jalsaTix.WinUI.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        start.Environment["JALSATIX_DATA"] = dataFolder;
        using var process = Process.Start(start)!;
        string last = "";
        var deadline = Stopwatch.StartNew();
        try
        {
            while (deadline.Elapsed < TimeSpan.FromSeconds(90))
            {
                var read = process.StandardOutput.ReadLineAsync();
                if (!read.Wait(TimeSpan.FromSeconds(90) - deadline.Elapsed) || read.Result is null)
                    break;
                if (read.Result.StartsWith("[page] "))
                {
                    last = read.Result["[page] ".Length..].Trim();
                    pages?.Add(last);
                }
                if (last.EndsWith("." + expected) && (label == null || read.Result == "  label: " + label))
                    return last;
            }
        }
        finally
        {
            process.Kill(entireProcessTree: true);
        }
        return label == null ? last : $"{last} without \"{label}\"";
    }
}
