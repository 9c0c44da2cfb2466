/*
 * Code-behind that builds a VaultResetViewModel from a flow context, binds it, hides navigation
 * chrome, forwards back, cancel and reset taps to it, and sizes the reset button to the current
 * auth layout.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.ViewModels.Auth;

namespace jalsaTix.Views;

public partial class ForgotMasterPassPage : ContentPage
{
    private readonly VaultResetViewModel m_viewModel;

    public ForgotMasterPassPage(AuthFlowContext? context = null)
	{
        // The one resolved context goes to both the view model and BrandFrame, so they share it.
        AuthFlowContext flowContext = AuthFlowContext.OrProduction(context);
        m_viewModel = new VaultResetViewModel(flowContext);
        InitializeComponent();
        BindingContext = m_viewModel;
        BrandFrame.FlowContext = flowContext;
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        // Applies the layout current at construction; later changes arrive through
        // OnLayoutChanged.
        ApplyLayout(BrandFrame.CurrentLayout);
	}

    protected override bool OnBackButtonPressed()
    {
        // Returning true swallows the hardware back press, so it is blocked while CanAct is false;
        // otherwise the default handling runs.
        return !m_viewModel.CanAct || base.OnBackButtonPressed();
    }

    private async void OnBackClicked(object? sender, EventArgs e) =>
        await m_viewModel.CloseAsync(this);

    private async void OnCancelClicked(object? sender, EventArgs e) =>
        await m_viewModel.CloseAsync(this);

    private async void OnResetClicked(object? sender, EventArgs e) =>
        await m_viewModel.ResetAsync(this);

    private void OnLayoutChanged(object? sender, AuthLayout layout)
    {
        ApplyLayout(layout);
    }

    private void ApplyLayout(AuthLayout layout)
    {
        // TwoColumn gets a 52-unit button, every other layout 48.
        ResetButton.HeightRequest = layout == AuthLayout.TwoColumn ? 52 : 48;
    }
}
