using System.Reflection;
using ItemDataLib.Tests;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Xunit;

// Preferences, the clipboard, Console.In and the app's shared store are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Settings.Tests;

/// <summary>
/// The app as its host runs it: the host's Essentials with their folders in a temp JALSATIX_DATA,
/// the test thread as the main thread, the app's resources loaded, and its shared vault created and open.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "jalsatix-settings-" + Guid.NewGuid().ToString("N"));

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("JALSATIX_DATA", Data);
        // The update service keeps its state under LocalApplicationData.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Data, "local"));
        // What the host's start (WinUIHost.OnStarting) does; both installers are internal.
        Type.GetType("Microsoft.Maui.StandIn.HostEssentials, Windows", true)!
            .GetMethod("Install", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);

        // The app with its resources loaded, as App.InitializeApp loads them, so its popups build.
        var app = new jalsaTix.App();
        typeof(jalsaTix.App).GetMethod("InitializeComponent", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app, null);

        var store = BaseViewModel.SharedDataStore;
        Directory.CreateDirectory(store.DatabasePath);
        Assert.Equal(CreateVaultResult.Created, new VaultKeyService(store.DatabasePath, new MemoryDeviceKeyStore(),
            BaseViewModel.SharedUnlockContext, null, TestSetup.FastKdf).CreateVault(TestVault.Password));
        Assert.True(store.ConnectDB());
    }

    /// <summary>A text of the app's resources (AppResource is internal to the app) in the current language.</summary>
    public static string Text(string key) =>
        new System.Resources.ResourceManager("jalsaTix.Resources.AppResource", typeof(jalsaTix.App).Assembly)
            .GetString(key, System.Globalization.CultureInfo.CurrentUICulture)!;

    public void Dispose()
    {
        BaseViewModel.CloseSharedDataStore();
        TestSetup.DeleteDir(Data);
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
