/*
 * Runs a two-stage vault restore form through a WebDavRestoreViewModel. The first stage uses the
 * host, user and password fields, and the second uses either the master field or the new-password
 * form. The page builds the flow context and view model once and forwards field and button events
 * to the view model's async methods. After Continue it focuses whichever second-stage input the
 * view model reports. Hardware and on-screen back share one guarded path, and layout changes
 * resize fonts and buttons.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Security;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.ViewModels.Auth;

namespace jalsaTix.Views;

public partial class VaultRestoreWebDavPage : ContentPage
    {
    #region private

    private readonly AuthFlowContext _context;
    private readonly WebDavRestoreViewModel _viewModel;

    private bool _isLeaving;

    #endregion private

    #region public

    public VaultRestoreWebDavPage(
        AuthFlowContext? context = null)
        {
        _context = AuthFlowContext.OrProduction(context);
        _viewModel = new WebDavRestoreViewModel(_context);
        InitializeComponent();

        BindingContext = _viewModel;
        BrandFrame.FlowContext = _context;
        // When the view model rejects the master password, the field's text is selected and
        // focused so the user can retype it at once.
        _viewModel.MasterPasswordRejected +=
            (_, _) => MasterField.SelectAllAndFocus();

        NavigationPage.SetHasNavigationBar(
            this,
            false);
        NavigationPage.SetHasBackButton(
            this,
            false);
        ApplyLayout(BrandFrame.CurrentLayout);
        // The warm-up task is discarded so the constructor does not wait for it.
        _ = CommonPasswordChecker.WarmUpAsync();
        }

    protected override bool OnBackButtonPressed()
      {
      // Returning true keeps the system from popping the page itself, so GoBackAsync decides
      // whether to step back inside the view model or leave.
      _ = GoBackAsync();
      return true;
      }

    #endregion public

    #region private (event-handlers)

    private async void OnBackClicked(
        object sender,
        EventArgs e)
        {
        await GoBackAsync();
        }

    private async Task GoBackAsync()
        {
        // The flag blocks a second pop while one is still running, for example a back press and a
        // click arriving together. The finally block clears it even if PopAsync throws.
        if (_isLeaving)
            return;

        if (_viewModel.GoBack() == WebDavBackResult.LeavePage)
            {
            _isLeaving = true;
            try
                {
                await Navigation.PopAsync(animated: false);
                }
            finally
                {
                _isLeaving = false;
                }
            }
        }

    private async void OnFieldCompleted(
        object sender,
        EventArgs e)
        {
        await _viewModel.OnEnterPressedAsync();
        }

    private async void OnPasswordUnfocused(
        object sender,
        EventArgs e)
        {
        await _viewModel.OnPasswordUnfocusedAsync();
        }

    private async void OnContinueClicked(
        object sender,
        EventArgs e)
        {
        await _viewModel.ContinueAsync();
        // Focus runs only after ContinueAsync completes, so the stage flags already describe the
        // new stage.
        FocusSecondStage();
        }

    private async void OnRestoreClicked(
        object sender,
        EventArgs e)
        {
        await _viewModel.RestoreAsync();
        }

    private async void OnMasterCompleted(
        object sender,
        EventArgs e)
        {
        await _viewModel.RestoreAsync();
        }

    private async void OnNewPasswordSubmit(
        object sender,
        EventArgs e)
        {
        await _viewModel.RestoreAsync();
        }

    private void OnLayoutChanged(object sender, AuthLayout layout)
        {
        ApplyLayout(layout);
        }

    #endregion private (event-handlers)

    #region private (helpers)

    private void FocusSecondStage()
        {
        // The vault-password stage is checked first. If neither flag is set, nothing is focused.
        if (_viewModel.IsVaultPasswordStage)
            {
            MasterField.FocusField();
            return;
            }

        if (_viewModel.IsNewMasterStage)
            NewPasswordForm.FocusPassword();
        }

    private void ApplyLayout(AuthLayout layout)
        {
        // TwoColumn gives 16-point fonts, 52-high buttons and a hidden warning. Any other layout
        // gives 15, 48 and a visible warning.
        var isWideLayout = layout == AuthLayout.TwoColumn;

        var fontSize = isWideLayout ? 16d : 15d;
        var controlHeight = isWideLayout ? 52d : 48d;

        HostFrame.FieldFontSize = fontSize;
        UserFrame.FieldFontSize = fontSize;
        PasswordField.FieldFontSize = fontSize;
        MasterField.FieldFontSize = fontSize;
        NewPasswordForm.FieldFontSize = fontSize;
        NewPasswordForm.IsWarningVisible = !isWideLayout;

        ContinueButton.HeightRequest = controlHeight;
        RestoreButton.HeightRequest = controlHeight;
        }

    #endregion private (helpers)
    }
