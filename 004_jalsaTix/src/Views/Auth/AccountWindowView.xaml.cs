/*
 * Shows an account sign-in and registration panel, either as a floating window or reflowed as a
 * full page, and passes its button and entry events to a view model built in the constructor. The
 * legal-document links are the exception: they open through the system launcher. Callers await
 * Result, which completes when the view model raises Finished, and shell back requests go through
 * TryHandleBack. The view model's change notifications keep the accessibility names of the two
 * tabs current. NotifyHostClosed dismisses the flow, then detaches the handlers and disposes the
 * view model.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.ViewModels.Auth;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Colors = Microsoft.Maui.Graphics.Colors;
using Rect = Microsoft.Maui.Graphics.Rect;

namespace jalsaTix.Views.Auth;

public partial class AccountWindowView : ContentView, Shell.IOverlayBackHandler
{
    private const string TermsUrl = "https://vaultapp.example/terms-conditions";
    private const string PrivacyUrl = "https://vaultapp.example/privacy";
    private const double CompactButtonHeight = 52d;

    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting Result from running inline inside the
    /// Finished handler. OnFinished uses TrySetResult, so a later Finished event is ignored instead
    /// of throwing.
    /// </summary>
    private readonly TaskCompletionSource<AccountWindowResult> m_result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public AccountWindowView(
        AccountWindowMode mode,
        AccountWindowStart start,
        AccountWindowPresentation presentation = AccountWindowPresentation.Window,
        AuthFlowContext? context = null)
    {
        InitializeComponent();

        // Both subscriptions below are removed again in ReleaseResources. BindingContext is set
        // only after the view model exists, so the XAML bindings resolve against it.
        ViewModel = new AccountWindowViewModel(mode, start, context);
        ViewModel.Finished += OnFinished;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        BindingContext = ViewModel;

        // The hint joins two resource strings and puts each on its own line.
        PasswordHintLabel.Text = jalsaTix.Resources.AppResource.AccountPasswordRules + "\n" + jalsaTix.Resources.AppResource.AccountPasswordNotMaster;
        AutomationNameHelper.SetName(BackButton, jalsaTix.Resources.AppResource.NavigateBack);
        AutomationNameHelper.SetName(CloseButton, jalsaTix.Resources.AppResource.CloseButton);
        // PropertyChanged only reports later changes, so the initial tab names are applied here
        // once.
        UpdateTabNames();

        // Without this call the default window layout from the XAML stays in place.
        if (presentation == AccountWindowPresentation.Page)
            ApplyPageMetrics();
    }

    public AccountWindowViewModel ViewModel { get; }
    public AccountWindowMode Mode => ViewModel.Mode;
    public Task<AccountWindowResult> Result => m_result.Task;

    public bool TryHandleBack() => ViewModel.TryGoBack();

    public void Dismiss() => ViewModel.Dismiss();

    public void NotifyHostClosed()
    {
        // Dismiss runs while the handlers are still attached, so any Finished event it raises can
        // still complete Result before ReleaseResources unhooks it.
        ViewModel.Dismiss();
        ReleaseResources();
    }

    public void ReleaseResources()
    {
        ViewModel.Finished -= OnFinished;
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.Dispose();
    }

    private void OnFinished(object? sender, AccountWindowResult result)
    {
        m_result.TrySetResult(result);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AccountWindowViewModel.SignInTabName)
            or nameof(AccountWindowViewModel.RegisterTabName))
        {
            UpdateTabNames();
        }
    }

    private void UpdateTabNames()
    {
        AutomationNameHelper.SetName(SignInTab, ViewModel.SignInTabName);
        AutomationNameHelper.SetName(RegisterTab, ViewModel.RegisterTabName);
    }

    private void ApplyPageMetrics()
    {
        // Clearing Content frees BodyScroll so it can take a new parent. Inserting it at index 0
        // of Root moves the body out of the framed window.
        WindowBorder.Content = null;
        WindowBorder.IsVisible = false;
        BodyScroll.Padding = new Thickness(20, 0, 20, 16);
        Root.Children.Insert(0, BodyScroll);

        HeaderGrid.HeightRequest = 56d;
        // Only a rounded-rectangle stroke has its corners squared. Any other shape is left as it
        // is.
        if (BusyLayer.StrokeShape is Microsoft.Maui.Controls.Shapes.RoundRectangle busyShape)
            busyShape.CornerRadius = new CornerRadius(0d);

        // Each of these six buttons drops to the 52-unit compact height. The two custom sign-in
        // buttons are set through their own ButtonHeight property.
        foreach (Button button in new[] { EmailButton, CreateButton, SignInButton, RegisterButton, RequestCodeButton, ConfirmButton })
            button.HeightRequest = CompactButtonHeight;

        VkIdButton.ButtonHeight = CompactButtonHeight;
        GoogleButton.ButtonHeight = CompactButtonHeight;
        SignInPasswordField.FieldFontSize = 16d;
        NewPasswordField.FieldFontSize = 16d;
    }

    private void OnBackClicked(object? sender, EventArgs e) => ViewModel.TryGoBack();

    private void OnCloseClicked(object? sender, EventArgs e) => ViewModel.Dismiss();

    private void OnVkIdClicked(object? sender, EventArgs e) => ViewModel.ChooseVkId();

    private void OnGoogleClicked(object? sender, EventArgs e) => ViewModel.ChooseGoogle();

    private void OnChooseEmailClicked(object? sender, EventArgs e) => ViewModel.ChooseEmail();

    private void OnChooseCreateClicked(object? sender, EventArgs e) => ViewModel.ChooseCreate();

    private void OnSignInTabClicked(object? sender, EventArgs e) => ViewModel.SelectSignInTab();

    private void OnRegisterTabClicked(object? sender, EventArgs e) => ViewModel.SelectRegisterTab();

    private void OnForgotClicked(object? sender, EventArgs e) => ViewModel.OpenReset();

    private void OnBackToSignInClicked(object? sender, EventArgs e) => ViewModel.BackToSignIn();

    private void OnEmailCompleted(object? sender, EventArgs e)
    {
        // Pressing Return in the email entry moves focus to whichever password field the current
        // step shows. If neither applies, focus stays where it is.
        if (ViewModel.EmailFlow.IsSignInStep)
        {
            SignInPasswordField.FocusField();
        }
        else if (ViewModel.EmailFlow.IsNewPasswordFieldVisible)
        {
            NewPasswordField.FocusField();
        }
    }

    private async void OnSignInPasswordCompleted(object? sender, EventArgs e) => await SubmitSignInAsync();

    private async void OnCodeCompleted(object? sender, EventArgs e) => await ViewModel.ConfirmCodeAsync();

    private async void OnSignInClicked(object? sender, EventArgs e) => await SubmitSignInAsync();

    private async void OnRegisterClicked(object? sender, EventArgs e) => await ViewModel.RegisterAsync();

    private async void OnRequestCodeClicked(object? sender, EventArgs e) => await ViewModel.RequestCodeAsync();

    private async void OnConfirmClicked(object? sender, EventArgs e) => await ViewModel.ConfirmCodeAsync();

    private async void OnResendClicked(object? sender, EventArgs e) => await ViewModel.ResendCodeAsync();

    /// <summary>
    /// The Return key and the sign-in button both come here. When CanSubmit is false the call
    /// finishes at once and SignInAsync is never reached.
    /// </summary>
    private Task SubmitSignInAsync()
    {
        if (!ViewModel.EmailFlow.CanSubmit)
            return Task.CompletedTask;

        return ViewModel.SignInAsync();
    }

    private async void OnTermsTapped(object? sender, TappedEventArgs e) => await OpenLegalDocumentAsync(TermsUrl);

    private async void OnPrivacyTapped(object? sender, TappedEventArgs e) => await OpenLegalDocumentAsync(PrivacyUrl);

    private static async Task OpenLegalDocumentAsync(string url)
    {
        // If the URI cannot be opened, the failure is only written to the trace output, and
        // nothing is shown to the user.
        try
        {
            await Launcher.OpenAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[AccountWindowView] Failed to open {url}: {ex.Message}");
        }
    }
}
