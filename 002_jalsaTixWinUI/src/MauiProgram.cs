/*
 * Builds the Windows MAUI app after two startup gates. If a running update helper is found, this
 * process is killed. If EnsureSingleInstanceOrExit returns false, an unconfigured app is returned
 * instead. Only when both gates pass does it try a startup update install. It then registers
 * session-end message handling, Sentry with scrubbing hooks, the shared app, a font, the SQLite
 * provider, the key-derivation memory guard and two view mappings.
 */
using System.Diagnostics;
using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.Services.Vault;
using jalsaTix.Views;
using jalsaTix.Windows.Update;
using Microsoft.Maui.LifecycleEvents;
using Sentry.Maui;
using SQLitePCL;

namespace jalsaTix.WinUI;
 
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        if (UpdateStartupGate.YieldsToRunningHelper())
        {
            Process.GetCurrentProcess().Kill();
            // Kill ends the process, so this empty app exists only to satisfy the return type.
            return MauiApp.CreateBuilder().Build();
        }

        if (!Windows.WindowsSingleInstance.EnsureSingleInstanceOrExit())
            return MauiApp.CreateBuilder().Build();

        UpdateStartupGate.TryInstallAtStartup();

        var builder = MauiApp.CreateBuilder();
        
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddWindows(windows =>
            {
                windows.OnPlatformMessage(SessionEndMonitor.OnPlatformMessage);
            });
        });

        InitSentry(builder);

		builder.UseSharedMauiApp();

        builder.ConfigureFonts(fonts =>
        {
            fonts.AddFont("CascadiaMono-Regular.ttf", "CascadiaMono");
        });

        InitSqliteProvider();
        InitKdfMemoryGuard();

        jalsaTix.Services.Auth.FlatEntryMapping.Register();
        DesktopFocusVisualMapping.Register();

        return builder.Build();
    }

    private static void InitSqliteProvider()
    {
        // sqlite-net's static constructor sets the plain provider; run it first so the cipher one wins.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SQLite.SQLiteConnection).TypeHandle);
        Batteries_V2.Init();
    }

    private static void InitKdfMemoryGuard()
    {
        Argon2idKeyDerivation.ConfigureSharedMemoryGuard(new WindowsKdfMemoryGuard());
    }

    private static void InitSentry(MauiAppBuilder builder)
    {
        builder.UseSentry(options =>
        {
            options.Dsn = WindowsSentryDsn.Value;
            options.Debug = false;
            options.SendDefaultPii = false;
            options.AttachScreenshot = false;
            options.MaxBreadcrumbs = 50;
            // Every event passes through Scrub and every breadcrumb through ScrubBreadcrumb before
            // Sentry sends it.
            options.SetBeforeSend(SentryEventScrubber.Scrub);
            options.SetBeforeBreadcrumb(SentryEventScrubber.ScrubBreadcrumb);
        });
    }
}
