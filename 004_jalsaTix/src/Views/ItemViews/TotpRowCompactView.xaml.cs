/*
 * Keeps the compact row's accessible name in step with its bound TotpRowViewModel, re-subscribing
 * whenever the binding context changes, and forwards taps as RowTapped with that view model.
 */
using jalsaTix.ViewModels;

namespace jalsaTix.Views.ItemViews;

public partial class TotpRowCompactView : ContentView
{
    private TotpRowViewModel _row;

    public event EventHandler<TotpRowViewModel> RowTapped;

    public TotpRowCompactView()
    {
        InitializeComponent();
        BindingContextChanged += OnBindingContextChangedCore;
    }

    private void OnBindingContextChangedCore(object sender, EventArgs e)
    {
        // Unhook the previous view model first so it can no longer rename this view.
        if (_row is not null)
            _row.PropertyChanged -= OnRowPropertyChanged;

        _row = BindingContext as TotpRowViewModel;
        // A null or other-typed context leaves _row null and the current name untouched.
        if (_row is null) return;

        _row.PropertyChanged += OnRowPropertyChanged;
        ApplyName();
    }

    private void OnRowPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Refresh only the accessible name; displayed values come from
        // bindings on the FFImageLoading + Labels already.
        if (e.PropertyName == nameof(TotpRowViewModel.AutomationName))
            ApplyName();
    }

    private void ApplyName()
    {
        if (_row is not null)
            jalsaTix.Services.Accessibility.AutomationNameHelper.SetName(RowBorder, _row.AutomationName);
    }

    private void OnRowTapped(object sender, TappedEventArgs e)
    {
        // Taps before a view model is bound raise nothing.
        if (_row is null) return;
        RowTapped?.Invoke(this, _row);
    }
}
