using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

public sealed class UpdateEnvironment
{
    private const string UpdatesDirectoryName = "Updates";

    private UpdateEnvironment(
        AppVersion currentVersion,
        PackageArchitecture? architecture,
        UpdateContour contour,
        bool isDebugBuild,
        bool isPackaged,
        string exePath,
        string registeredInstallFolder,
        InstallKind installKind,
        string dataRoot)
    {
        CurrentVersion = currentVersion;
        Architecture = architecture;
        Contour = contour;
        IsDebugBuild = isDebugBuild;
        IsPackaged = isPackaged;
        ExePath = exePath;
        ExeFolder = Path.GetDirectoryName(exePath) ?? string.Empty;
        RegisteredInstallFolder = registeredInstallFolder;
        InstallKind = installKind;
        DataRoot = dataRoot;
        UpdatesDirectory = Path.Combine(dataRoot, UpdatesDirectoryName);
    }

    public AppVersion CurrentVersion { get; }

    public PackageArchitecture? Architecture { get; }

    public UpdateContour Contour { get; }

    public bool IsDebugBuild { get; }

    public bool IsPackaged { get; }

    public string ExePath { get; }

    public string ExeFolder { get; }

    public string RegisteredInstallFolder { get; }

    public InstallKind InstallKind { get; }

    public string DataRoot { get; }

    public string UpdatesDirectory { get; }

    public bool IsTestMode => false;

    public Uri ManifestUri => new(UpdateContours.Get(Contour).ManifestUrl, UriKind.Absolute);

    public static UpdateEnvironment Create(string? mauiVersionString = null)
    {
        var entry = Assembly.GetEntryAssembly() ?? typeof(UpdateEnvironment).Assembly;
        var productName = entry.GetCustomAttribute<AssemblyTitleAttribute>()?.Title
                          ?? UpdateContours.Get(CurrentContour).ProductName;
        var company = entry.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "jalsaTix";

        var versionOk = TryReadVersion(entry, mauiVersionString, out var version);

        var packaged = IsPackagedProcess();
        var exePath = Environment.ProcessPath ?? string.Empty;

        var registered = InstallInfoReader.ReadInstallFolder(productName);
        var sameFolder = registered is not null
                         && Path.GetDirectoryName(exePath) is { } exeFolder
                         && InstallInfoReader.SameFolder(exeFolder, registered);

        var installKind = InstallKindRule.Decide(IsDebugConfiguration, packaged, versionOk, sameFolder);

        var dataRoot = packaged
            ? global::Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                company,
                productName);

        return new UpdateEnvironment(
            version,
            MapArchitecture(),
            CurrentContour,
            IsDebugConfiguration,
            packaged,
            exePath,
            registered,
            installKind,
            dataRoot);
    }

    internal static UpdateContour CurrentContour => UpdateContour.Prod;

    private static bool IsDebugConfiguration
    {
        get
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }

    private static PackageArchitecture? MapArchitecture()
    {
        return RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => PackageArchitecture.X64,
            System.Runtime.InteropServices.Architecture.Arm64 => PackageArchitecture.Arm64,
            _ => null
        };
    }

    private static bool IsPackagedProcess()
    {
        try
        {
            _ = Package.Current;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool TryReadVersion(Assembly entry, string? mauiVersionString, out AppVersion version)
    {
        var informational = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is not null)
        {
            var plus = informational.IndexOf('+');
            if (plus >= 0)
            {
                informational = informational[..plus];
            }
        }

        if (!AppVersion.TryParse(informational, out version))
        {
            version = new AppVersion(0, 0, 0, 0);
            return false;
        }

        if (mauiVersionString is not null)
        {
            if (!AppVersion.TryParse(mauiVersionString, out var asset) || asset != version)
            {
                version = new AppVersion(0, 0, 0, 0);
                return false;
            }
        }

        return true;
    }
}
