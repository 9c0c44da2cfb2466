/*
 * Code-behind for a busy-indicator popup whose layout comes entirely from its compiled XAML.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Xaml;

namespace jalsaTix.Views.Popups;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BusyIndicatorPopup : Popup
{
    public BusyIndicatorPopup()
    {
        InitializeComponent();
    }
}
