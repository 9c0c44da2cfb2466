/*
 * Exposes one command that, when the app reports a non-empty package name, opens an external store
 * page through the platform launcher without awaiting it.
 */
using System.Windows.Input;

namespace jalsaTix.ViewModels;

public class AboutViewModel : BaseViewModel
{
    public ICommand OpenWebCommand { get; }

    public AboutViewModel()
    {
        OpenWebCommand = new Command(() => {
            if (!string.IsNullOrEmpty(Microsoft.Maui.ApplicationModel.AppInfo.PackageName))
            {
                _ = Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://www.rustore.ru/catalog/app/com.pellaza.jalsatix");
            }
        });
    }
}
