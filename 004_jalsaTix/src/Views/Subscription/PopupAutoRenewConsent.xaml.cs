/*
 * Popup that asks the user to consent to auto-renewal, then records on close whether they
 * continued or cancelled in two flags the caller reads afterwards.
 */
using System;
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace jalsaTix.Views.Subscription;

public partial class PopupAutoRenewConsent : Popup
{
    public bool IsAccepted { get; private set; }
    /// <summary>
    /// Both flags stay false if the popup closes without either button handler running.
    /// </summary>
    public bool WasCancelled { get; private set; }

    public PopupAutoRenewConsent(string? priceDescription = null)
    {
        InitializeComponent();
        // A null, empty or whitespace-only price shows the generic text; any other value is
        // formatted into the priced text.
        LabelAutoRenewConsentDesc.Text = string.IsNullOrWhiteSpace(priceDescription)
            ? AppResource.AutoRenewConsentDescGeneric
            : string.Format(AppResource.AutoRenewConsentDescWithPrice, priceDescription);
    }

    private async void OnContinueClicked(object sender, EventArgs e)
    {
        IsAccepted = true;
        WasCancelled = false;
        await CloseAsync();
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        WasCancelled = true;
        await CloseAsync();
    }
}
