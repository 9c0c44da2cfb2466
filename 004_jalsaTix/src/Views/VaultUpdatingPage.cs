using jalsaTix.Resources;

namespace jalsaTix.Views;

/// <summary>
/// Shown while the vault is converted from v1 to v2; App replaces it with the normal start page
/// once the conversion is done.
/// </summary>
public class VaultUpdatingPage : ContentPage
{
    public VaultUpdatingPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        Content = new VerticalStackLayout
        {
            Spacing = 16,
            Padding = new Thickness(24),
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new ActivityIndicator { IsRunning = true, HorizontalOptions = LayoutOptions.Center },
                new Label
                {
                    Text = AppResource.VaultUpdatingTitle,
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                },
                new Label { Text = AppResource.VaultUpdatingMessage, HorizontalTextAlignment = TextAlignment.Center }
            }
        };
    }
}
