/*
 * Shows a consent popup with a localized message and records the user's choice in Accepted before
 * closing.
 */
using System;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Popups;

public partial class DiscountQuickAccessConsentPopup : Popup
{
    /// <summary>
    /// Starts false, so any close that does not go through the Enable handler reads as declined.
    /// </summary>
    public bool Accepted { get; private set; }

    public DiscountQuickAccessConsentPopup()
    {
        InitializeComponent();
        MessageLabel.Text = jalsaTix.Resources.AppResource.DiscountQuickAccessConsentMessage;
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        Accepted = false;
        await CloseAsync();
    }

    private async void OnEnableClicked(object sender, EventArgs e)
    {
        Accepted = true;
        await CloseAsync();
    }
}
