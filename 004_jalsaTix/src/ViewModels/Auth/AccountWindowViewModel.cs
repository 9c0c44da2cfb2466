/*
 * Drives an account window that opens either on a method-choice screen or directly on the email
 * sign-in or register form, and wraps an EmailAuthViewModel whose Step picks the title, tabs and
 * back behaviour. In Welcome mode it also owns a WelcomeAuthViewModel that runs the VK ID and
 * Google logins; in Picker mode those choices only end the window with a result. Step and busy
 * changes from the child view models are re-raised here as notifications for the derived
 * properties. Finished reports outcomes, and Dispose detaches the handlers and disposes EmailFlow.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.EmailAuth;

namespace jalsaTix.ViewModels.Auth;

public sealed class AccountWindowViewModel : AuthViewModelBase, IDisposable
{
    /// <summary>
    /// Fixed at construction; decides whether the sign-in and register steps may go back to the
    /// choice screen.
    /// </summary>
    private readonly bool m_startedFromChoice;
    private bool m_isChoiceStep;
    private bool m_isDisposed;
    /// <summary>
    /// Set only in Picker mode, so in Welcome mode Finished can be raised more than once.
    /// </summary>
    private bool m_isFinished;
    /// <summary>
    /// Both buttons start visible and stay so until LoadAvailabilityAsync reports otherwise,
    /// including when that check fails.
    /// </summary>
    private bool m_isEmailButtonVisible = true;
    private bool m_isRegisterButtonVisible = true;

    public AccountWindowViewModel(AccountWindowMode mode, AccountWindowStart start,
        AuthFlowContext? context = null)
    {
        Mode = mode;
        Context = AuthFlowContext.OrProduction(context);
        EmailFlow = new EmailAuthViewModel(EmailAuthStep.SignIn);
        // Subscribed before the start step is applied, so a Step notification raised by
        // GoToRegister below is already handled.
        EmailFlow.PropertyChanged += OnEmailFlowPropertyChanged;
        m_isChoiceStep = start == AccountWindowStart.Choice;
        m_startedFromChoice = m_isChoiceStep;

        if (start == AccountWindowStart.Register)
            EmailFlow.GoToRegister();
        if (mode == AccountWindowMode.Welcome)
        {
            Welcome = new WelcomeAuthViewModel();
            Welcome.PropertyChanged += OnWelcomePropertyChanged;
        }

        // Not awaited; LoadAvailabilityAsync catches its own exceptions.
        _ = LoadAvailabilityAsync();
    }

    public AccountWindowMode Mode { get; }
    public AuthFlowContext Context { get; }
    public EmailAuthViewModel EmailFlow { get; }
    public WelcomeAuthViewModel? Welcome { get; }
    public event EventHandler<AccountWindowResult>? Finished;

    public bool IsChoiceStep => m_isChoiceStep;
    public bool IsEmailFlowVisible => !m_isChoiceStep;
    /// <summary>
    /// Tabs appear only on the sign-in and register steps, not on password reset or code entry.
    /// </summary>
    public bool IsTabsVisible => !m_isChoiceStep && EmailFlow.Step is EmailAuthStep.SignIn
        or EmailAuthStep.Register;
    public bool IsSignInTabSelected => !m_isChoiceStep && EmailFlow.Step == EmailAuthStep.SignIn;
    public bool IsRegisterTabSelected => !m_isChoiceStep && EmailFlow.Step == EmailAuthStep.Register;
    public string SignInTabName => TabName(AppResource.AccountTabSignIn, IsSignInTabSelected);
    public string RegisterTabName => TabName(AppResource.AccountTabRegister, IsRegisterTabSelected);
    public string Title => m_isChoiceStep
        ? AppResource.WelcomeAuth_Title
        : EmailFlow.Step switch
        {
            EmailAuthStep.ResetRequest => AppResource.PasswordResetTitle,
            EmailAuthStep.Code => AppResource.EmailCodeTitle,
            _ => AppResource.AccountWindowTitle
        };
    /// <summary>
    /// The Code step yields an empty subtitle, which makes HasSubtitle false.
    /// </summary>
    public string Subtitle => m_isChoiceStep
        ? AppResource.AccountChoiceSubtitle
        : EmailFlow.Step switch
        {
            EmailAuthStep.ResetRequest => AppResource.EmailAuthResetSubtitle,
            EmailAuthStep.Code => string.Empty,
            _ => AppResource.AccountWindowSubtitle
        };
    public bool HasSubtitle => Subtitle.Length > 0;
    /// <summary>
    /// Mirrors TryGoBack: reset and code steps can always go back, while sign-in and register can
    /// only when the window opened on the choice screen. A window started with Register therefore
    /// shows no back on that step.
    /// </summary>
    public bool CanGoBack => !m_isChoiceStep && (
        EmailFlow.Step is not EmailAuthStep.SignIn and not EmailAuthStep.Register ||
        m_startedFromChoice);
    public bool IsCloseVisible => Mode == AccountWindowMode.Picker;
    public bool IsTrialNoteVisible => AccountFeatures.IsSubscriptionBuild;
    public bool IsGoogleVisible => AccountFeatures.IsGoogleSignInAvailable;
    public bool IsEmailButtonVisible => m_isEmailButtonVisible;
    /// <summary>
    /// Creating an account needs both email auth and registration to be enabled.
    /// </summary>
    public bool IsCreateButtonVisible => m_isEmailButtonVisible && m_isRegisterButtonVisible;
    public bool IsBusy => EmailFlow.IsBusy || (Welcome?.IsAuthInProgress == true);

    public void ChooseVkId()
    {
        if (IsBusy)
            return;
        // In Picker mode the choice only reports the provider; no login is started here.
        if (Mode == AccountWindowMode.Picker)
        {
            Finish(new(AccountWindowResultKind.VkIdChosen, null));
            return;
        }

        // When Welcome is null, or in a sandbox context, nothing happens.
        if (!Context.IsSandbox)
            Welcome?.LoginVKCommand.Execute(null);
    }

    public void ChooseGoogle()
    {
        if (IsBusy)
            return;
        if (Mode == AccountWindowMode.Picker)
        {
            Finish(new(AccountWindowResultKind.GoogleChosen, null));
            return;
        }

        if (!Context.IsSandbox)
            Welcome?.LoginGoogleCommand.Execute(null);
    }

    public void ChooseEmail()
    {
        // TrackMethodSelected reports only in Welcome mode outside the sandbox.
        TrackMethodSelected("email_signin");
        OpenTab(false);
    }

    public void ChooseCreate()
    {
        TrackMethodSelected("email_register");
        OpenTab(true);
    }

    private void TrackMethodSelected(string method)
    {
        if (Mode != AccountWindowMode.Welcome || Context.IsSandbox)
            return;
        AnalyticsFunnel.Step("auth_method_selected", new()
        {
            ["method"] = method
        });
    }

    public void SelectSignInTab() => OpenTab(false);

    public void SelectRegisterTab() => OpenTab(true);

    public void OpenReset() => EmailFlow.GoToResetRequest();

    public void BackToSignIn() => OpenTab(false);

    /// <summary>
    /// Returns false when it did nothing: on the choice screen, while busy, or on sign-in and
    /// register when the window did not open on the choice screen.
    /// </summary>
    public bool TryGoBack()
    {
        if (m_isChoiceStep || IsBusy)
            return false;
        switch (EmailFlow.Step)
        {
            case EmailAuthStep.SignIn:
            case EmailAuthStep.Register:
                if (!m_startedFromChoice)
                    return false;
                // Messages are cleared so an old error does not reappear when the form is opened
                // again.
                EmailFlow.ClearMessages();
                SetChoiceStep(true);
                return true;
            // Reset returns to sign-in directly; other steps such as Code use EmailFlow.GoBack.
            case EmailAuthStep.ResetRequest:
                EmailFlow.GoToSignIn();
                return true;
            default:
                EmailFlow.GoBack();
                return true;
        }
    }

    /// <summary>
    /// The email step is set first, then SetChoiceStep raises every step-dependent property, even
    /// when Step itself did not change.
    /// </summary>
    private void OpenTab(bool register)
    {
        if (register)
            EmailFlow.GoToRegister();
        else
            EmailFlow.GoToSignIn();
        SetChoiceStep(false);
    }

    private void SetChoiceStep(bool isChoice)
    {
        m_isChoiceStep = isChoice;
        RaiseStepProperties();
    }

    public async Task SignInAsync()
    {
        // A null result leaves the window open.
        EmailAuthResultDto? auth = await EmailFlow.SignInAsync();
        if (auth is not null)
            Finish(new(AccountWindowResultKind.EmailSignedIn, auth));
    }

    /// <summary>
    /// Registration does not finish the window; only SignInAsync and ConfirmCodeAsync produce
    /// EmailSignedIn.
    /// </summary>
    public Task RegisterAsync() => EmailFlow.RegisterAsync();

    public Task RequestCodeAsync() => EmailFlow.RequestPasswordResetAsync();

    public async Task ConfirmCodeAsync()
    {
        EmailAuthResultDto? auth = await EmailFlow.ConfirmCodeAsync();
        if (auth is not null)
            Finish(new(AccountWindowResultKind.EmailSignedIn, auth));
    }

    public Task ResendCodeAsync() => EmailFlow.ResendCodeAsync();

    public void Dismiss() => Finish(new(AccountWindowResultKind.Dismissed, null));

    /// <summary>
    /// Safe to call twice; afterwards Finish and the availability update do nothing.
    /// </summary>
    public void Dispose()
    {
        if (m_isDisposed)
            return;
        m_isDisposed = true;
        EmailFlow.PropertyChanged -= OnEmailFlowPropertyChanged;
        if (Welcome is not null)
            Welcome.PropertyChanged -= OnWelcomePropertyChanged;
        EmailFlow.Dispose();
    }

    /// <summary>
    /// Ignored after Dispose, and after the first result in Picker mode.
    /// </summary>
    private void Finish(AccountWindowResult result)
    {
        if (m_isFinished || m_isDisposed)
            return;
        m_isFinished = Mode == AccountWindowMode.Picker;
        Finished?.Invoke(this, result);
    }

    private async Task LoadAvailabilityAsync()
    {
        try
        {
            EmailAuthAvailabilityDto availability = await EmailAuthAvailability.GetAsync();
            // The window may have been disposed while the check was awaited.
            if (m_isDisposed)
                return;
            m_isEmailButtonVisible = availability.EmailAuthEnabled;
            m_isRegisterButtonVisible = availability.RegistrationEnabled;
            OnPropertiesChanged(nameof(IsEmailButtonVisible), nameof(IsCreateButtonVisible));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[AccountWindowViewModel] Availability check error: " + ex.Message);
        }
    }

    /// <summary>
    /// Only Step and IsBusy are forwarded; other EmailFlow changes are not re-raised.
    /// </summary>
    private void OnEmailFlowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EmailFlow.Step):
                RaiseStepProperties();
                break;
            case nameof(EmailFlow.IsBusy):
                OnPropertyChanged(nameof(IsBusy));
                break;
        }
    }

    private void OnWelcomePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WelcomeAuthViewModel.IsAuthInProgress))
            OnPropertyChanged(nameof(IsBusy));
    }

    /// <summary>
    /// Lists every property that depends on m_isChoiceStep or EmailFlow.Step; a new such property
    /// must be added here or the view will not refresh it.
    /// </summary>
    private void RaiseStepProperties() => OnPropertiesChanged(
        nameof(IsChoiceStep), nameof(IsEmailFlowVisible),
        nameof(IsTabsVisible), nameof(IsSignInTabSelected), nameof(IsRegisterTabSelected),
        nameof(SignInTabName), nameof(RegisterTabName),
        nameof(Title), nameof(Subtitle), nameof(HasSubtitle), nameof(CanGoBack));

    /// <summary>
    /// For text "X", the selected tab reads "X, " followed by the StateSelected resource.
    /// </summary>
    private static string TabName(string text, bool isSelected) => isSelected
        ? $"{text}, {AppResource.StateSelected}"
        : text;
}
