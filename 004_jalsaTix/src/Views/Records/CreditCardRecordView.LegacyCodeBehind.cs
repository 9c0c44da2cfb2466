/*
 * Card record pane that styles its Entry fields from the active theme and reacts to its
 * CreditCardDetailViewModel. The constructor and OnHandlerChanged both run ApplyTheme, while
 * property changes from the view model drive entry colour, unfocusing and saving.
 */
using System.ComponentModel;
using jalsaTix.ItemDataLib.Localization;
using jalsaTix.Services;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Records;

public partial class CreditCardRecordView : ContentView, IRecordPaneContent, IPaneView
{
    public CreditCardRecordView()
    {
        InitializeComponent();
        ApplyTheme();
        // The handler is attached only if BindingContext is already a CreditCardDetailViewModel
        // when the constructor runs.
        if (ViewModel != null)
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    void ApplyTheme()
    {
        var themeDict = ThemeService.ThemeDictionary;
        if (themeDict == null) return;
        // A theme dictionary without a Source gives an empty string here, so the GlassBrown check
        // fails and every Entry gets its TextColor cleared.
        var src = themeDict.Source?.ToString() ?? "";
        foreach (var child in this.GetVisualTreeDescendants())
        {
            if (child is not Entry entry) continue;
            var aid = entry.AutomationId;
            var isCardType = aid == "CardTypeEntry";
            // Only the entry whose AutomationId is CardTypeEntry gets a fixed colour, and only
            // under a GlassBrown theme. Every other Entry loses its local TextColor so styles
            // apply again, which also drops any colour the view model set on CardNumberEntry.
            if (isCardType && src.Contains("GlassBrown"))
                entry.TextColor = Color.FromArgb("#3E2723");
            else
                entry.ClearValue(Entry.TextColorProperty);
        }
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // ApplyTheme runs again on each handler change.
        ApplyTheme();
    }

    private CreditCardDetailViewModel? ViewModel => BindingContext as CreditCardDetailViewModel;

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A hidden-text flag turning false removes focus from its matching entry. A change to any
        // of the seven listed data properties calls SaveItem at once, so each edit is saved as
        // soon as that property changes.
        if (e.PropertyName == nameof(CreditCardDetailViewModel.CardNumberInLineHexColor))
        {
            if (ViewModel?.CardNumberInLineHexColor != null)
                CardNumberEntry.TextColor = ViewModel.CardNumberInLineHexColor;
        }
        else if (e.PropertyName == nameof(CreditCardDetailViewModel.CardholderNameHiddenText))
        {
            if (ViewModel?.CardholderNameHiddenText == false)
                CardholderNameEntry.Unfocus();
        }
        else if (e.PropertyName == nameof(CreditCardDetailViewModel.TextCardNumberHiddenText))
        {
            if (ViewModel?.TextCardNumberHiddenText == false)
                CardNumberEntry.Unfocus();
        }
        else if (e.PropertyName == nameof(CreditCardDetailViewModel.CVCHiddenText))
        {
            if (ViewModel?.CVCHiddenText == false)
                CVCEntry.Unfocus();
        }
        else if (e.PropertyName == nameof(CreditCardDetailViewModel.PINHiddenText))
        {
            if (ViewModel?.PINHiddenText == false)
                PINEntry.Unfocus();
        }
        else if (e.PropertyName == nameof(CreditCardDetailViewModel.Note1HiddenText))
        {
            if (ViewModel?.Note1HiddenText == false)
                Note1Entry.Unfocus();
        }
        else if (e.PropertyName == nameof(CreditCardDetailViewModel.CardholderName) ||
                 e.PropertyName == nameof(CreditCardDetailViewModel.CardNumber) ||
                 e.PropertyName == nameof(CreditCardDetailViewModel.CardType) ||
                 e.PropertyName == nameof(CreditCardDetailViewModel.DateCard) ||
                 e.PropertyName == nameof(CreditCardDetailViewModel.CVC) ||
                 e.PropertyName == nameof(CreditCardDetailViewModel.PIN) ||
                 e.PropertyName == nameof(CreditCardDetailViewModel.Note1))
        {
            ViewModel?.SaveItem();
        }
    }

    public EditRecordPane? EditRecordPane { get; set; }
    /// <summary>
    /// The pane width reads and writes CardPanel's WidthRequest, not this view's own width.
    /// </summary>
    double IPaneView.Width { get => CardPanel.WidthRequest; set => CardPanel.WidthRequest = value; }
}
