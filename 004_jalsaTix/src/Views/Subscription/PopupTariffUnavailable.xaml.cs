/*
 * A Community Toolkit popup that closes from either button and records whether the user asked to
 * see the available plans.
 */
using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Subscription;

public partial class PopupTariffUnavailable : Popup
{
	public bool ShowAvailablePlansRequested { get; private set; }

	public PopupTariffUnavailable()
	{
		InitializeComponent();
	}

	private async void OnOkClicked(object sender, EventArgs e)
	{
		await CloseAsync();
	}

	private async void OnShowAvailablePlansClicked(object sender, EventArgs e)
	{
		// Set before closing so the caller sees true once the popup has closed; closing with OK
		// leaves it false.
		ShowAvailablePlansRequested = true;
		await CloseAsync();
	}
}
