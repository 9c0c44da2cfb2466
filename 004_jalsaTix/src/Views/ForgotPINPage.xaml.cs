/*
 * Hosts a master-unlock view model built from the context that AuthFlowContext.OrProduction
 * resolves, and hands button clicks, password completion and system back presses to that view
 * model. The root-flow and return-to-quick-access flags decide how back is handled and whether the
 * page closes itself on appearing. Layout changes only resize the password field font and the
 * check button.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.ViewModels.Auth;

namespace jalsaTix.Views;

public partial class ForgotPINPage : ContentPage
{
    /// <summary>
    /// The brand frame and the view model get the same context, so both act on one auth flow.
    /// </summary>
    private readonly AuthFlowContext m_context;
    private readonly MasterUnlockViewModel m_viewModel;
    private readonly Boolean m_isRootFlow;
    private readonly Boolean m_returnToQuickAccess;

    public ForgotPINPage(Boolean isRootFlow = false,
                         ShowedPage showedPage = ShowedPage.None,
                         Boolean returnToQuickAccess = false,
                         MasterUnlockReason? reason = null,
                         AuthFlowContext? context = null)
    {
        m_isRootFlow = isRootFlow;
        m_returnToQuickAccess = returnToQuickAccess;
        m_context = AuthFlowContext.OrProduction(context);
        m_viewModel = new MasterUnlockViewModel(m_context, isRootFlow, showedPage, returnToQuickAccess, reason);
        InitializeComponent();
        BindingContext = m_viewModel;

        BrandFrame.FlowContext = m_context;
        // After a rejected password, the entry is selected and focused so the user can retype it
        // at once.
        m_viewModel.PasswordRejected += (_, _) => PasswordField.SelectAllAndFocus();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        // The frame's current layout is applied at construction, so the sizes are right before any
        // layout change arrives.
        ApplyLayout(BrandFrame.CurrentLayout);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Outside the root flow, an accepted password closes this modal page without animation,
        // and the reason is not refreshed.
        if (m_viewModel.IsPasswordAccepted && !m_isRootFlow)
        {
            Navigation.PopModalAsync(animated: false);
            return;
        }
        m_viewModel.RefreshReason();
    }

    protected override Boolean OnBackButtonPressed()
    {
        // The order matters: a root flow that returns to quick access cancels and consumes back, a
        // non-root page uses the default handling, and any other root screen defers to
        // AuthSystemBack.
        if (m_isRootFlow && m_returnToQuickAccess)
        {
            // The task is discarded because this override must return synchronously.
            _ = m_viewModel.CancelQuickAccessAsync();
            return true;
        }
        if (!m_isRootFlow)
        {
            return base.OnBackButtonPressed();
        }
        return AuthSystemBack.OnBackOnRootSetupScreen(m_context);
    }

    private async void OnBackClicked(Object? sender, EventArgs e)
    {
        await m_viewModel.GoBackAsync(this);
    }

    private async void OnCheckClicked(Object? sender, EventArgs e)
    {
        await m_viewModel.SubmitAsync(this);
    }

    private async void OnPasswordCompleted(Object? sender, EventArgs e)
    {
        await m_viewModel.SubmitAsync(this);
    }

    private async void OnForgotMasterPasswordClicked(Object? sender, EventArgs e)
    {
        await m_viewModel.ShowVaultResetAsync(this);
    }

    private async void OnCancelClicked(Object? sender, EventArgs e)
    {
        await m_viewModel.CancelQuickAccessAsync();
    }

    private void OnLayoutChanged(Object? sender, AuthLayout layout)
    {
        ApplyLayout(layout);
    }

    private void ApplyLayout(AuthLayout layout)
    {
        // Only TwoColumn counts as desktop, which gives a 16 font and 52 height; any other layout
        // gives 15 and 48.
        Boolean desktop = layout == AuthLayout.TwoColumn;
        PasswordField.FieldFontSize = desktop ? 16d : 15d;
        CheckButton.HeightRequest   = desktop ? 52d : 48d;
    }
}
