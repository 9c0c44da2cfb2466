// Stands in for Microsoft.Windows.AppLifecycle (Windows App SDK): app instancing by key, the
// activation arguments of this process, redirection of an activation to the instance that holds
// the key, and protocol registration. Instances of one user meet through a named mutex (who holds
// the key) and a named pipe (redirected activations), as the Windows App SDK uses its own IPC.
using System.IO.Pipes;
using Microsoft.Win32;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;

namespace Microsoft.Windows.AppLifecycle;

public enum ExtendedActivationKind
{
    Launch = 0,
    Protocol = 4,
}

public sealed class AppActivationArguments
{
    internal AppActivationArguments(ExtendedActivationKind kind, object data)
    {
        Kind = kind;
        Data = data;
    }

    public ExtendedActivationKind Kind { get; }

    public object Data { get; }

    /// <summary>
    /// Reads a launch's command line: an unpackaged app registered for a protocol is started with
    /// "----ms-protocol:" before the URI, as ActivationRegistrationManager registers it.
    /// </summary>
    internal static AppActivationArguments FromCommandLine(string[] args)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith(ActivationRegistrationManager.ProtocolArgumentPrefix, StringComparison.Ordinal)
                && Uri.TryCreate(arg[ActivationRegistrationManager.ProtocolArgumentPrefix.Length..], UriKind.Absolute, out var uri))
                return new AppActivationArguments(ExtendedActivationKind.Protocol, new ProtocolActivatedEventArgs(uri));
        }
        return new AppActivationArguments(ExtendedActivationKind.Launch, new LaunchActivatedEventArgs(string.Join(' ', args)));
    }

    internal string Serialize() => Data is IProtocolActivatedEventArgs protocol
        ? ActivationRegistrationManager.ProtocolArgumentPrefix + protocol.Uri
        : ((ILaunchActivatedEventArgs)Data).Arguments;
}

public sealed class AppInstance
{
    private static AppInstance? s_current;
    private static readonly object s_gate = new();
    // Keys this process holds, each with its mutex; the mutex stays held until the process ends.
    private static readonly Dictionary<string, (Mutex Mutex, AppInstance Instance)> s_held = new();

    private readonly string _key;

    private AppInstance(string key, bool isCurrent)
    {
        _key = key;
        IsCurrent = isCurrent;
    }

    /// <summary>Raised on the instance holding the key when another instance redirects its activation here.</summary>
    public event EventHandler<AppActivationArguments>? Activated;

    public bool IsCurrent { get; }

    public static AppInstance GetCurrent()
    {
        lock (s_gate)
            return s_current ??= new AppInstance(string.Empty, true);
    }

    /// <summary>The arguments that started this process.</summary>
    public AppActivationArguments GetActivatedEventArgs() =>
        AppActivationArguments.FromCommandLine(Microsoft.Maui.StandIn.WinUIHost.LaunchArguments);

    /// <summary>
    /// Registers this process for the key unless another running instance holds it; returns the
    /// instance that holds the key (this one when IsCurrent).
    /// </summary>
    public static AppInstance FindOrRegisterForKey(string key)
    {
        lock (s_gate)
        {
            if (s_held.TryGetValue(key, out var held))
                return held.Instance;
        }

        var mutex = new Mutex(false, "jalsaTix.AppInstance." + Sanitize(key));
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder ended without releasing it: the key is free.
            acquired = true;
        }

        if (!acquired)
        {
            mutex.Dispose();
            return new AppInstance(key, false);
        }

        var instance = new AppInstance(key, true);
        lock (s_gate)
        {
            s_held[key] = (mutex, instance);
            s_current = instance;
        }
        instance.Listen();
        return instance;
    }

    /// <summary>Hands this process's activation to the instance that holds the key.</summary>
    public IAsyncAction RedirectActivationToAsync(AppActivationArguments args) =>
        AsyncInfo.FromTask(Task.Run(async () =>
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName(_key), PipeDirection.Out);
            await pipe.ConnectAsync(5000);
            await using var writer = new StreamWriter(pipe);
            await writer.WriteLineAsync(args.Serialize());
        }));

    private void Listen()
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(PipeName(_key), PipeDirection.In);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe);
                    var line = reader.ReadLine();
                    if (line != null)
                        Activated?.Invoke(this, AppActivationArguments.FromCommandLine([line]));
                }
                catch (Exception)
                {
                    // A broken connection loses that one redirect; the instance keeps listening.
                    Thread.Sleep(100);
                }
            }
        })
        {
            IsBackground = true,
            Name = "AppInstance redirection",
        };
        thread.Start();
    }

    private static string PipeName(string key) => "jalsaTix.AppInstance." + Sanitize(key) + "." + Environment.UserName;

    private static string Sanitize(string key) =>
        new(key.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray());
}

public static class ActivationRegistrationManager
{
    internal const string ProtocolArgumentPrefix = "----ms-protocol:";

    private const string ApplicationsKey = @"Software\Microsoft\WindowsAppRuntimeApplications";

    /// <summary>
    /// Removes the current user's registration of <paramref name="scheme"/> for the app at
    /// <paramref name="applicationPath"/>: its URL association and the ProgID whose open command
    /// starts that executable. The registrations live in the Windows registry (HKCU).
    /// </summary>
    public static void UnregisterForProtocolActivation(string scheme, string applicationPath)
    {
        using var applications = Registry.CurrentUser.OpenSubKey(ApplicationsKey);
        if (applications == null)
            return;
        foreach (var appId in applications.GetSubKeyNames())
        {
            foreach (var capabilities in new[] { "Capabilities", "Capabilties" })
            {
                using var associations = Registry.CurrentUser.OpenSubKey(
                    $@"{ApplicationsKey}\{appId}\{capabilities}\UrlAssociations", writable: true);
                if (associations?.GetValue(scheme) is not string progId)
                    continue;
                using var command = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{progId}\shell\open\command");
                if (command?.GetValue(string.Empty) is not string commandLine
                    || !commandLine.Contains(applicationPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                associations.DeleteValue(scheme, throwOnMissingValue: false);
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{progId}", throwOnMissingSubKey: false);
            }
        }
    }
}
