using jalsaTix.ViewModels;

namespace jalsaTix.Views.CardsTotp;

/// <summary>
/// Widok szczegółów TOTP: bieżący kod z pierścieniem odliczania, następny kod,
/// przycisk kopiowania oraz parametry (algorytm, cyfry, okres).
/// </summary>
public partial class TotpDetailsView : ContentView
{
    public TotpDetailsView()
    {
        InitializeComponent();
    }

    /// <summary>ViewModel powiązany z widokiem (BindingContext).</summary>
    public TotpDetailsViewModel? Details => BindingContext as TotpDetailsViewModel;


    public void Bind(TotpRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Dispose the previous view-model before replacing it; overwriting BindingContext alone
        // would leave it undisposed. Bind can be called repeatedly on the same view.
        Release();
        BindingContext = new TotpDetailsViewModel(row);
    }

    /// <summary>Zwalnia powiązany view-model i czyści BindingContext.</summary>
    public void Release()
    {
        // Only a TotpDetailsViewModel is disposed; any other BindingContext is just cleared.
        if (BindingContext is TotpDetailsViewModel vm) vm.Dispose();
        BindingContext = null;
    }

    /// <summary>Kopiuje bieżący kod.</summary>
    private async void OnCopyClicked(object? sender, EventArgs e)
    {
        // Does nothing when no view-model is bound, for example after Release.
        if (Details is { } vm) await vm.CopyAsync();
    }
}
