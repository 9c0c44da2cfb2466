/*
 * Runs a PIN unlock screen with a keypad and an optional fingerprint prompt, passing digits,
 * erase, master-password, help and biometric results to a PinUnlockViewModel built from the page's
 * flow context. When the page appears, it refreshes the settings data if the vault is not V2. It
 * then starts fingerprint authentication if the view model's OnAppearing returns true. One
 * CancellationTokenSource field tracks the running fingerprint request: it is replaced on each
 * attempt and cancelled when the page disappears or quick access is cancelled.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Services;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Auth;
using jalsaTix.Views.Auth;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

namespace jalsaTix.Views;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PinLockerPage : ContentPage
{
    public static readonly int MAX_LEN_PIN = 4;

    private readonly AuthFlowContext m_context;
    private readonly PinUnlockViewModel m_viewModel;
    private readonly bool m_returnToQuickAccess;
    private readonly SettingsViewModel m_settings;

    private CancellationTokenSource? m_cancel;

    public PinLockerPage(SettingsViewModel viewModel, ShowedPage showedPage,
        bool onlyAuth = false, bool returnToQuickAccess = false,
        AuthFlowContext? context = null)
    {
        m_settings = viewModel;
        m_returnToQuickAccess = returnToQuickAccess;
        // The context argument may be null, so OrProduction resolves it before the view model and
        // BrandFrame share it.
        m_context = AuthFlowContext.OrProduction(context);
        m_viewModel = new PinUnlockViewModel(m_context, showedPage, returnToQuickAccess);

        InitializeComponent();
        BindingContext = m_viewModel;

        BrandFrame.FlowContext = m_context;
        m_viewModel.ErrorPresenter = Pad.ShowErrorAsync;

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        // Applying the layout here sizes the keypad at construction, before any layout-changed
        // event fires.
        ApplyLayout(BrandFrame.CurrentLayout);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            if (!m_context.Vault.IsVaultV2())
            {
                m_settings?.InitData();
            }

            if (m_viewModel.OnAppearing())
            {
                // This call is async void and does not block; its exceptions are caught inside
                // AuthenticateAsync.
                AuthenticateAsync();
            }
        }
        catch (Exception)
        {
            // Any exception from settings initialisation or view-model setup ends the app.
            m_context.Navigator.ExitApp();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        CancelFingerprint();
    }

    protected override bool OnBackButtonPressed()
    {
        if (m_returnToQuickAccess)
        {
            // Returning true consumes the back press, and the cancellation continues without being
            // awaited.
            _ = CancelQuickAccessAsync();
            return true;
        }

        return base.OnBackButtonPressed();
    }

    private async void OnDigitPressed(object? sender, int digit)
    {
        await m_viewModel.PressDigitAsync(digit, this);
    }

    private void OnEraseRequested(object? sender, EventArgs e)
    {
        m_viewModel.Erase();
    }

    private async void OnMasterPasswordClicked(object? sender, EventArgs e)
    {
        await m_viewModel.SignInWithMasterPasswordAsync(this);
    }

    private async void OnForgotClicked(object? sender, EventArgs e)
    {
        await m_viewModel.ShowHelpAsync(this);
    }

    private void OnBiometricClicked(object? sender, EventArgs e)
    {
        AuthenticateAsync();
    }

    private async void OnQuickAccessCancelClicked(object? sender, EventArgs e)
    {
        await CancelQuickAccessAsync();
    }

    private void OnLayoutChanged(object? sender, AuthLayout layout)
    {
        ApplyLayout(layout);
    }

    private void ApplyLayout(AuthLayout layout)
    {
        // In the Compact layout, keys are 84 with spacing 14, the font is 35, there is a 48 top
        // margin and the master-password link is hidden. Any other layout uses 72, 10, 30, no
        // margin and shows the link.
        bool compact = layout == AuthLayout.Compact;

        ContentRoot.Margin = compact ? new Thickness(0, 48, 0, 0) : new Thickness(0);
        Pad.KeySize = compact ? 84 : 72;
        Pad.KeySpacing = compact ? 14 : 10;
        Pad.DigitFontSize = compact ? 35 : 30;
        m_viewModel.IsMasterLinkVisible = !compact;
    }

    private async Task CancelQuickAccessAsync()
    {
        CancelFingerprint();
        await m_viewModel.CancelQuickAccessAsync();
    }

    private void CancelFingerprint()
    {
        // The null check lets OnDisappearing call this again safely after CancelQuickAccessAsync
        // has already cleared the field.
        if (m_cancel != null)
        {
            m_cancel.Cancel();
            m_cancel.Dispose();
            m_cancel = null;
        }
    }

    private async void AuthenticateAsync()
    {
        if (!App.IsFingerprintExists)
        {
            return;
        }

        // Each attempt gets a fresh source, so CancelFingerprint stops only the latest prompt.
        m_cancel?.Dispose();
        m_cancel = new CancellationTokenSource();
        var token = m_cancel.Token;

        var appService = new PackageApplication();
        var dialogConfig = new AuthenticationRequestConfiguration(
            string.Format(jalsaTix.Resources.AppResource.FingerEnterTitle, appService.GetAppName()), "");

        try
        {
            // The platform prompt is started through the page's Dispatcher.
            FingerprintAuthenticationResult? result = await Dispatcher.DispatchAsync(async () =>
                await CrossFingerprint.Current.AuthenticateAsync(dialogConfig, token));

            // A result that arrives after cancellation is discarded, so it is never passed to the
            // view model.
            if (result != null && !token.IsCancellationRequested)
            {
                await m_viewModel.OnBiometricResultAsync(result.Authenticated, this);
            }
        }
        catch (OperationCanceledException)
        {
            // Отмена — штатный сценарий
        }
        catch (Exception)
        {
            // Сбой биометрии — пользователь продолжает вводом пина
        }
    }
}
