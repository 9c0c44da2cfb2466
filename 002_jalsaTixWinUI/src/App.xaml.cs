/*
 * WinUI entry point that hands app construction to the shared MAUI setup and, after the normal
 * launch, passes this process's activation arguments to the single-instance handler.
 */
using Microsoft.Windows.AppLifecycle;

namespace jalsaTix.WinUI;

/// <summary>
/// Provides WinUI-specific context for the .NET MAUI application.
/// </summary>
public partial class App : MauiWinUIApplication
{
	public App()
	{
		this.InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        base.OnLaunched(args);
        // Runs after the base launch, using the arguments the current app instance was activated
        // with.
        Windows.WindowsSingleInstance.HandleColdActivation(AppInstance.GetCurrent().GetActivatedEventArgs());
    }
}
