/*
 * Shows a discount card for presentation at a checkout. Bind copies the card into the face and
 * barcode child views and, depending on Compact, switches sizes, padding, spacing, hint text and
 * the store line. Compact is read only inside Bind, so it must be set before Bind is called.
 * Tapping the barcode and pressing the button both raise ShowToCashierRequested. Hiding the pane
 * clears the barcode image, so Bind has to run again before the barcode shows.
 */
using System;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Views.CardsTotp;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Records;

/// <summary>
/// Barcode-first detail of a discount card for the cashier: the card face, a large
/// clickable barcode, a "show to the cashier" hint and button, and a store line.
/// </summary>
public partial class DiscountCardRecordView : ContentView
{
    /// <summary>
    /// Static, so one recognition service is shared by every instance of this view.
    /// </summary>
    private static readonly StoreRecognitionService s_storeRecognitionService = new();
    private ItemDataLib.Models.DiscountCard? _card;

    public DiscountCardRecordView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Compact geometry: smaller card face and barcode, tighter padding,
    /// a short hint and no store line.
    /// </summary>
    public bool Compact { get; set; }

    public event EventHandler? ShowToCashierRequested;

    public void Bind(ItemDataLib.Models.DiscountCard card)
    {
        _card = card;
        BindingContext = card;
        Face.Size = Compact ? CardFaceSize.Compact : CardFaceSize.Panel;
        Barcode.Size = Compact ? BarcodeBlockSize.Compact : BarcodeBlockSize.Panel;
        RootLayout.Padding = Compact ? new Thickness(16, 14) : new Thickness(0, 8);
        RootLayout.Spacing = Compact ? 14 : 20;
        // In wide mode, ApplyStoreLine may hide the store line again when the resolver says it is
        // not visible.
        StoreLineBorder.IsVisible = !Compact;
        HintLabel.Text = Compact ? AppResource.CardShowHintCompact : AppResource.CardShowHintWide;
        Face.Card = card;
        Barcode.CardNumber = card.CardNumber;
        Barcode.BarcodeImage = card.BarcodeImage;
        if (!Compact)
        {
            ApplyStoreLine(card);
        }
    }

    public void OnPaneAppearing()
    {
        AnalyticsService.TrackCardDetailPage(isNewCard: false);
    }

    public void OnPaneDisappearing()
    {
        // Barcode image released on hide.
        Barcode.BarcodeImage = null;
    }

    private void ApplyStoreLine(ItemDataLib.Models.DiscountCard card)
    {
        // A null or empty StoreId skips the lookup, and a missing store is passed on as an "other
        // store".
        var store = string.IsNullOrEmpty(card.StoreId) ? null : s_storeRecognitionService.GetStoreById(card.StoreId);
        var line = ItemDataLib.Cards.CardStoreLineDecision.Resolve(
            store?.Name, isOtherStore: store == null, card.DateCreate, isQuickAccess: false, TimeZoneInfo.Local);

        StoreLineBorder.IsVisible = line.IsVisible;
        if (!line.IsVisible)
        {
            return;
        }

        StoreCaptionLabel.IsVisible = line.StoreName != null;
        // A store name plus a date gives "Name · " followed by the CardAddedOn text with a short
        // date in the current culture. A date alone gives just the CardAddedOn text, and neither
        // gives an empty line.
        StoreLineLabel.Text = line.StoreName != null
            ? line.AddedOn is { } added
                ? $"{line.StoreName} · {string.Format(AppResource.CardAddedOn, added.ToString("d"))}"
                : line.StoreName
            : line.AddedOn is { } onlyAdded
                ? string.Format(AppResource.CardAddedOn, onlyAdded.ToString("d"))
                : string.Empty;
    }

    private void OnBarcodeTapped(object? sender, EventArgs e)
    {
        // Raises the same event as the button, so both are handled in one place.
        ShowToCashierRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnShowToCashierClicked(object? sender, EventArgs e)
    {
        ShowToCashierRequested?.Invoke(this, EventArgs.Empty);
    }
}
