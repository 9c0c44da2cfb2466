/*
 * Tracks in a static flag whether this popup is open: set on creation, cleared on close, on
 * cancel, or when the subscription button raises its event for the host to handle.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.ViewModels;
using jalsaTix.Resources;

namespace jalsaTix.Views.Popups;

public partial class AddCategorySubscriptionPopup : Popup
{

    private static bool s_isVisible;

    public static bool IsVisible => s_isVisible;
    public event EventHandler? GoToSubscriptionClicked;




	public AddCategorySubscriptionPopup()
	{
		InitializeComponent();
        s_isVisible = true;
        Closed += (s, e) => s_isVisible = false;

    }

    private void OnGoToSubscriptionClicked(object? sender, EventArgs e)
    {
        // The flag is cleared before the event is raised, because this handler leaves the popup
        // open.
        s_isVisible = false;
        GoToSubscriptionClicked?.Invoke(this, EventArgs.Empty);
    }



    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        s_isVisible=false;
        await CloseAsync();
    }
}
