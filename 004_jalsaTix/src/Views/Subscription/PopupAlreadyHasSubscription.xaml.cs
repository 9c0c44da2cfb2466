/*
 * Shows a popup saying the user already has a subscription, filling a localized message with its
 * name and expiry date, and closes it when OK is tapped.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;

namespace jalsaTix.Views.Subscription;

public partial class PopupAlreadyHasSubscription : Popup
{
    public PopupAlreadyHasSubscription(string subscriptionName, DateTime expiresAt)
    {
        InitializeComponent();

        // Zero-padded, dot-separated day and month, so day 5 of month 3 renders as 05.03 followed
        // by the four-digit year.
        var expirationDate = expiresAt.ToString("dd.MM.yyyy");
        MessageLabel.Text = string.Format(AppResource.AlreadyHasSubscriptionMessage,
            subscriptionName, expirationDate);
    }

    private async void OnOkClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}
