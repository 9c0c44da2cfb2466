/*
 * Code-behind for the page where the user creates a master password: it binds the form to a view
 * model, sends both the save button and form submit to the view model's SaveAsync, and moves focus
 * back to the password field when the view model raises PasswordChangeRequested. Leaving for the
 * first-run page is allowed only when the page is built for vault V2 creation. Otherwise, system
 * back is handled by AuthSystemBack.
 */
namespace jalsaTix.Views;

public partial class MasterPasswordPage
{
    private readonly Services.Auth.Flow.AuthFlowContext m_context;
    private readonly ViewModels.Auth.MasterPasswordCreateViewModel m_viewModel;
    private readonly bool m_canReturnToFirstRun;
    private bool m_isLeaving;

    public MasterPasswordPage(
        bool isVaultV2Creation = false,
        Services.Auth.Flow.AuthFlowContext? context = null)
    {
        // The view model and BrandFrame get this same resolved context.
        m_context = Services.Auth.Flow.AuthFlowContext.OrProduction(context);
        m_viewModel = new ViewModels.Auth.MasterPasswordCreateViewModel(m_context, isVaultV2Creation);
        // This flag controls both the visible back button and how system back behaves.
        m_canReturnToFirstRun = isVaultV2Creation;
        InitializeComponent();
        BindingContext = m_viewModel;
        BrandFrame.FlowContext = m_context;
        BackButton.IsVisible = m_canReturnToFirstRun;
        m_viewModel.PasswordChangeRequested += (_, _) => PasswordForm.FocusPassword();
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        // Sets the texts for the current layout at construction. OnLayoutChanged repeats this on
        // later changes.
        ApplyLayout(BrandFrame.CurrentLayout);
    }

    protected override bool OnBackButtonPressed()
    {
        if (!m_canReturnToFirstRun)
            return Services.Auth.Flow.AuthSystemBack.OnBackOnRootSetupScreen(m_context);

        // Fire-and-forget: GoBackAsync navigates to the first-run page. Returning true
        // suppresses the platform default so the OS won't simultaneously pop this page.
        _ = GoBackAsync();
        return true;
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await GoBackAsync();

    protected override void OnAppearing()
    {
        base.OnAppearing();
        m_viewModel.OnShown();
    }

    private async Task GoBackAsync()
    {
        // A second tap or a system back during navigation, or while the view model is busy saving,
        // is ignored.
        if (m_isLeaving || m_viewModel.IsBusy)
            return;

        m_isLeaving = true;
        try
        {
            await m_context.Navigator.ReturnToFirstRunAsync(this);
        }
        finally
        {
            // Resetting the flag in finally means back works again even if navigation throws.
            m_isLeaving = false;
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e) => await m_viewModel.SaveAsync(this);

    private async void OnSubmitRequested(object? sender, EventArgs e) => await m_viewModel.SaveAsync(this);

    private void OnLayoutChanged(object? sender, ItemDataLib.Layout.AuthLayout layout) => ApplyLayout(layout);

    private void ApplyLayout(ItemDataLib.Layout.AuthLayout layout)
    {
        // Compact gives font 16 and button height 52 and hides the warning. Any other layout gives
        // 15 and 48 and shows it.
        var compact = layout == ItemDataLib.Layout.AuthLayout.Compact;
        StepIndicator.Text = compact ? jalsaTix.Resources.AppResource.AuthStepMasterShort : jalsaTix.Resources.AppResource.AuthStepMasterThenPin;
        TitleLabel.Text = compact ? jalsaTix.Resources.AppResource.MasterCreateTitleShort : jalsaTix.Resources.AppResource.MasterCreateTitle;
        SubtitleLabel.Text = compact ? jalsaTix.Resources.AppResource.MasterCreateSubtitleShort : jalsaTix.Resources.AppResource.MasterCreateSubtitle;
        PasswordForm.FieldFontSize = compact ? 16 : 15;
        PasswordForm.IsWarningVisible = !compact;
        SaveButton.HeightRequest = compact ? 52 : 48;
    }
}
