/*
 * Builds the InstallPlan that is passed to the updater helper. The plan comes from the environment
 * and the pending update, and contains the current process identity, the installer's path, size
 * and hash in the updates directory, and the current and target versions. It also holds
 * mode-dependent flags, the log and result file paths, and localized helper texts. The mode
 * "close" turns off RelaunchAlways. The mode "startup" adds a StartupSkipSeconds delay, and any
 * other mode gets zero. InstallFolderOf normalizes the exe folder so that it ends with a
 * backslash. The exit coordinator uses the same string when it looks for the helper's mutex.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Resources;
using jalsaTix.Updater.Contract;

namespace jalsaTix.Windows.Update;

internal static class UpdateInstallPlanFactory
{
    public const int StartupSkipSeconds = 10;

    public static InstallPlan Create(UpdateEnvironment env, UpdatePendingState pending, string mode)
    {
        // The Process object is disposed by the using. The pid and the UTC start ticks are
        // captured together, because the pair identifies this process instance more precisely than
        // the pid alone, which Windows may reuse.
        using var current = Process.GetCurrentProcess();
        var updatesDirectory = env.UpdatesDirectory;
        // The target string is used both as TargetVersion and in the MSI log file name: a target
        // rendered as X gives install-X.log.
        var target = pending.Version.ToString();
        var appName = UpdateContours.Get(env.Contour).DisplayName;

        return new InstallPlan
        {
            Format = 1,
            Mode = mode,
            App = new InstallPlanApp
            {
                Pid = current.Id,
                StartTimeUtcTicks = current.StartTime.ToUniversalTime().Ticks,
                Exe = env.ExePath,
                InstallFolder = InstallFolderOf(env)
            },
            Installer = new InstallPlanInstaller
            {
                Path = Path.Combine(updatesDirectory, pending.FileName),
                Size = pending.Size,
                Sha256 = pending.Sha256
            },
            CurrentVersion = env.CurrentVersion.ToString(),
            TargetVersion = target,
            RelaunchAlways = !string.Equals(mode, "close", StringComparison.Ordinal),
            SkipSeconds = string.Equals(mode, "startup", StringComparison.Ordinal)
                ? StartupSkipSeconds
                : 0,
            MsiLog = Path.Combine(updatesDirectory, $"install-{target}.log"),
            Result = Path.Combine(updatesDirectory, "install-result.json"),
            UpdaterLog = Path.Combine(updatesDirectory, "updater.log"),
            Texts = Texts(appName, target),
            Fake = FakeInstall()
        };
    }

    /// <summary>
    /// Example: "C:\App" becomes "C:\App\", while "C:\App\" is left unchanged. An empty ExeFolder
    /// yields "\".
    /// </summary>
    public static string InstallFolderOf(UpdateEnvironment env) =>
        env.ExeFolder.EndsWith('\\') ? env.ExeFolder : env.ExeFolder + "\\";

    private static InstallPlanTexts Texts(string appName, string target)
    {
        return new InstallPlanTexts
        {
            Title = appName,
            Waiting = Format(nameof(AppResource.WindowsUpdateHelperWaiting), appName),
            Installing = Format(nameof(AppResource.WindowsUpdateHelperInstalling), appName, target),
            Hint = Resource(nameof(AppResource.WindowsUpdateHelperHint)),
            Elapsed = Resource(nameof(AppResource.WindowsUpdateHelperElapsed)),
            Skip = Resource(nameof(AppResource.WindowsUpdateHelperSkip)),
            Activated = Format(nameof(AppResource.WindowsUpdateHelperActivated), appName),
            Ok = Resource(nameof(AppResource.OK)),
            RebootRequired = Format(nameof(AppResource.WindowsUpdateHelperRebootRequired), target),
            RelaunchFailed = Format(nameof(AppResource.WindowsUpdateHelperRelaunchFailed), appName),
            Timeout = Format(nameof(AppResource.WindowsUpdateHelperTimeout), appName),
            LaunchFailed = Format(nameof(AppResource.WindowsUpdateHelperLaunchFailed), appName)
        };
    }

    private static string Resource(string key)
    {
        // A missing resource falls back to its key name, so every text field is non-null.
        return AppResource.ResourceManager.GetString(key, AppResource.Culture) ?? key;
    }

    private static string Format(string key, params object[] arguments)
    {
        // Arguments fill the resource's placeholders in order, formatted with the current culture
        // rather than the resource culture.
        return string.Format(CultureInfo.CurrentCulture, Resource(key), arguments);
    }

    /// <summary>
    /// This always returns null, so the plan's Fake field is never set.
    /// </summary>
    private static InstallPlanFake? FakeInstall() => null;
}
