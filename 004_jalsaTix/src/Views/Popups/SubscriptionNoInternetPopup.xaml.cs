using jalsaTix.Resources;
using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Popups;

/// <summary>
/// Popup za prikaz stanja kada nema interneta i nije moguće proveriti aktivnu pretplatu.
/// </summary>
public partial class SubscriptionNoInternetPopup : Popup
{
	/// <summary>
	/// Set when any instance is constructed, cleared by either button; shared across instances, so
	/// callers can check it to avoid stacking popups.
	/// </summary>
	static bool s_isVisible = false;
	public static bool IsVisible => s_isVisible;

	/// <summary>
	/// Event koji se podiže kada korisnik pritisne dugme za proveru pretplate.
	/// </summary>
	public event EventHandler? OnCheckSubscription;

	public SubscriptionNoInternetPopup()
	{
		InitializeComponent();
		s_isVisible = true;
	}

	private async void OnOkClicked(object? sender, EventArgs e)
	{
		s_isVisible = false;
		await CloseAsync();
	}

	/// <summary>
	/// Clears the flag but does not close the popup; the subscriber must close it or replace it.
	/// </summary>
	private void OnCheckSubscriptionClicked(object? sender, EventArgs e)
	{
		s_isVisible = false;
		OnCheckSubscription?.Invoke(this, EventArgs.Empty);
	}
}
