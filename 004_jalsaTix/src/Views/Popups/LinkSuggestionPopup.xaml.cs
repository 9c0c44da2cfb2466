using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Popups;

/// <summary>
/// Предложение после входа по почте привязать VK ID как второй способ входа.
/// </summary>
public partial class LinkSuggestionPopup : Popup
{
    /// <summary>
    /// True when the user chose to sign in with VK ID; "Not now" leaves it false, and the caller
    /// then tells the server the suggestion was dismissed.
    /// </summary>
    public bool Result { get; private set; }

    public LinkSuggestionPopup()
    {
        InitializeComponent();
    }

    private async void OnSignInVkidClicked(object sender, EventArgs e)
    {
        Result = true;
        await CloseAsync();
    }

    private async void OnNotNowClicked(object sender, EventArgs e)
    {
        Result = false;
        await CloseAsync();
    }
}
