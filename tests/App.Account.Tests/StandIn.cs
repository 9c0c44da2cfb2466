using System.Reflection;
using jalsaTix.Services.EmailAuth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Account.Tests;

/// <summary>
/// The app as its host runs it: the host's Essentials (secure storage, preferences, folders in
/// JALSATIX_DATA) installed, and JALSATIX_API_BASE_URL naming the stand-in server before the app
/// first reads it. Payments turn from pending to failed after one second.
/// </summary>
public sealed class AppFixture : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "jalsatix-account-" + Guid.NewGuid().ToString("N"));

    public StandInServer Server { get; } = new("--PendingSeconds", "1");

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("JALSATIX_DATA", _data);
        Environment.SetEnvironmentVariable("JALSATIX_API_BASE_URL", Server.BaseUrl);
        // What the host's start (WinUIHost.OnStarting) does; both installers are internal.
        Type.GetType("Microsoft.Maui.StandIn.HostEssentials, Windows", true)!
            .GetMethod("Install", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
        typeof(Microsoft.Maui.ApplicationModel.MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
    }

    public void Dispose()
    {
        Server.Dispose();
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>Session tokens kept in memory, for a refresher of the tests' own.</summary>
public sealed class MemoryTokenStore : ISessionTokenStore
{
    public SessionTokenSet? Tokens { get; set; }
    public Task<SessionTokenSet?> LoadAsync() => Task.FromResult(Tokens);
    public Task SaveAsync(SessionTokenSet tokens) { Tokens = tokens; return Task.CompletedTask; }
    public Task ClearAsync() { Tokens = null; return Task.CompletedTask; }
}
