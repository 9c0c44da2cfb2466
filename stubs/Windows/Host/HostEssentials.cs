// Stands in for the Essentials services that MAUI's Windows build supplies and its net10.0 build
// leaves unimplemented: preferences (a JSON file), secure storage (a file), the app's folders,
// app and device information, the clipboard (the process's WinRT clipboard stand-in), and
// browser/launcher (they print the address they were asked to open). They are installed through
// Essentials' internal SetDefault/SetCurrent, which is how each platform build sets its own.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.StandIn;

internal static class HostEssentials
{
    /// <summary>The folder holding the app's data: JALSATIX_DATA, else a per-user folder named after the app.</summary>
    internal static string DataRoot
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("JALSATIX_DATA");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    HostAppInfo.EntryAssembly.GetName().Name ?? "app")
                : Path.GetFullPath(configured);
        }
    }

    /// <summary>Installed at each launch, so a launch uses the data folder named when it starts.</summary>
    internal static void Install()
    {
        var settings = Path.Combine(DataRoot, "Settings");
        Set(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(settings, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(settings, "securestorage.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(Clipboard), "SetDefault", new HostClipboard());
        Set(typeof(Browser), "SetDefault", new HostBrowser());
        Set(typeof(Launcher), "SetDefault", new HostLauncher());
        Set(typeof(FilePicker), "SetDefault", new HostFilePicker());
        Set(typeof(MediaPicker), "SetDefault", new HostMediaPicker());
        // Not Essentials, but likewise supplied by the Windows build: XAML's named font sizes.
        Controls.DependencyService.Register<Controls.Internals.IFontNamedSizeService, HostFontNamedSizeService>();
    }

    private static void Set(Type facade, string method, object implementation) =>
        (facade.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(facade.FullName, method))
        .Invoke(null, [implementation]);
}

/// <summary>Key/value settings in one JSON file, grouped by shared name ("" for the default group).</summary>
internal sealed class HostPreferences(string path) : IPreferences
{
    private readonly JsonStore _store = new(path);

    public bool ContainsKey(string key, string? sharedName = null) => _store.Get(sharedName, key) != null;

    public void Remove(string key, string? sharedName = null) => _store.Set(sharedName, key, null);

    public void Clear(string? sharedName = null) => _store.Clear(sharedName);

    public void Set<T>(string key, T value, string? sharedName = null) =>
        _store.Set(sharedName, key, value switch
        {
            null => null,
            // DateTime keeps its kind, as MAUI's Windows build stores it (ToBinary).
            DateTime dateTime => dateTime.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var text = _store.Get(sharedName, key);
        if (text == null)
            return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        object value = type == typeof(string) ? text
            : type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        return (T)value;
    }
}

/// <summary>Secrets by key in their own file (Windows protects it with the user's credentials; this host has no such store).</summary>
internal sealed class HostSecureStorage(string path) : ISecureStorage
{
    private readonly JsonStore _store = new(path);

    public Task<string?> GetAsync(string key) => Task.FromResult(_store.Get(null, key));

    public Task SetAsync(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _store.Set(null, key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var had = _store.Get(null, key) != null;
        _store.Set(null, key, null);
        return had;
    }

    public void RemoveAll() => _store.Clear(null);
}

/// <summary>Groups of string values kept in a JSON file, written through on every change.</summary>
internal sealed class JsonStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _groups;

    public JsonStore(string path)
    {
        _path = path;
        _groups = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public string? Get(string? group, string key)
    {
        lock (_gate)
            return _groups.TryGetValue(group ?? string.Empty, out var values) && values.TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string? group, string key, string? value)
    {
        lock (_gate)
        {
            var name = group ?? string.Empty;
            if (value == null)
            {
                if (!_groups.TryGetValue(name, out var values) || !values.Remove(key))
                    return;
            }
            else
            {
                if (!_groups.TryGetValue(name, out var values))
                    _groups[name] = values = new Dictionary<string, string>();
                values[key] = value;
            }
            Save();
        }
    }

    public void Clear(string? group)
    {
        lock (_gate)
        {
            if (_groups.Remove(group ?? string.Empty))
                Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_groups));
        File.Move(temp, _path, overwrite: true);
    }
}

internal sealed class HostFileSystem : IFileSystem
{
    public string CacheDirectory => Folder("Cache");

    public string AppDataDirectory => Folder("Data");

    /// <summary>Files shipped with the app sit beside its executable.</summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(HostEssentials.DataRoot, name)).FullName;
}

/// <summary>What MAUI's Windows build reads for an unpackaged app: the entry assembly's AppInfo metadata, else its title and version.</summary>
internal sealed class HostAppInfo : IAppInfo
{
    internal static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? typeof(HostAppInfo).Assembly;

    public string PackageName => Metadata("PackageName") ?? Title;

    public string Name => Metadata("Name") ?? Title;

    public string VersionString => Version.ToString();

    public Version Version =>
        Version.TryParse(Metadata("Version"), out var version) ? version : EntryAssembly.GetName().Version ?? new Version(0, 0);

    public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);

    public AppTheme RequestedTheme => WinUIHost.SystemTheme;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection =>
        CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? LayoutDirection.RightToLeft : LayoutDirection.LeftToRight;

    /// <summary>Opens the app's page in Windows Settings.</summary>
    public void ShowSettingsUI() => WinUIHost.Print("[open] ms-settings:appsfeatures-app");

    private static string Title =>
        EntryAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? EntryAssembly.GetName().Name ?? string.Empty;

    private static string? Metadata(string name) =>
        EntryAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "Microsoft.Maui.ApplicationModel.AppInfo." + name)?.Value;
}

internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => Dmi("product_name");

    public string Manufacturer => Dmi("sys_vendor");

    public string Name => Environment.MachineName;

    public string VersionString => Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform => DevicePlatform.WinUI;

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;

    // The firmware's system product and maker, as Windows reads them (SMBIOS); empty when not exposed.
    private static string Dmi(string field)
    {
        try
        {
            return File.ReadAllText(Path.Combine("/sys/class/dmi/id", field)).Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}

/// <summary>MAUI's Windows clipboard is the WinRT clipboard; so is this one.</summary>
internal sealed class HostClipboard : IClipboard
{
    public HostClipboard() =>
        global::Windows.ApplicationModel.DataTransfer.Clipboard.ContentChanged += (_, _) => ClipboardContentChanged?.Invoke(this, EventArgs.Empty);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public bool HasText =>
        global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent().Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text);

    public Task SetTextAsync(string? text)
    {
        if (text == null)
        {
            global::Windows.ApplicationModel.DataTransfer.Clipboard.Clear();
            return Task.CompletedTask;
        }
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        return Task.CompletedTask;
    }

    public async Task<string?> GetTextAsync() =>
        HasText ? await global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent().GetTextAsync() : null;
}

internal sealed class HostBrowser : IBrowser
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        WinUIHost.Print("[open] " + uri.AbsoluteUri);
        return Task.FromResult(true);
    }
}

internal sealed class HostLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.IsAbsoluteUri);

    public Task<bool> OpenAsync(Uri uri) => TryOpenAsync(uri);

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        WinUIHost.Print("[open] " + request.File.FullPath);
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri)
    {
        if (!uri.IsAbsoluteUri)
            return Task.FromResult(false);
        WinUIHost.Print("[open] " + uri.AbsoluteUri);
        return Task.FromResult(true);
    }
}
