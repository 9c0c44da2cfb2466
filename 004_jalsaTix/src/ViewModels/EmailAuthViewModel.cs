/*
 * Drives a step-based email account flow with four steps: sign-in, registration, password-reset
 * request and code confirmation. The `Step` setter re-raises every step-dependent binding, and the
 * `GoTo*`/`GoBack` methods stop the resend countdown and clear messages before switching steps.
 * Registration and reset validate the input locally, reject a new password that matches the master
 * password, call the API and then enter the code step through `BeginCodeStep`. `BeginCodeStep`
 * stores the flow, the email and the password that the later resend and confirm calls use. Each
 * request runs under the `IsBusy` guard through `SetBusy`. A successful sign-in or confirmation
 * stores the returned session tokens and hands the DTO back to the caller.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.EmailAuth;
using Microsoft.Maui.Dispatching;

namespace jalsaTix.ViewModels;

/// <summary>
/// ViewModel для регистрации email+пароль, входа, сброса пароля и подтверждения кода
/// в popup пароля мастер-ключа.
/// </summary>
public sealed class EmailAuthViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Current step. The constructor writes this field directly; every later change goes through
    /// the `Step` setter so dependent bindings are notified.
    /// </summary>
    private EmailAuthStep _step;
    private bool _isConsentAccepted;
    /// <summary>
    /// Chooses which API the resend and confirm calls use. It holds the enum's default value until
    /// `BeginCodeStep` assigns it.
    /// </summary>
    private EmailCodeFlow _codeFlow;

    /// <summary>
    /// Seconds left before a resend is allowed. Zero or below means resend is available.
    /// </summary>
    private int _countdownSeconds;
    /// <summary>
    /// Non-null only while a countdown is running. `StopCountdownTimer` resets it to null, so
    /// `StartCountdownTimer` never leaves two timers ticking.
    /// </summary>
    private IDispatcherTimer? _timer;

    /// <summary>Куда вернуться из кода: после регистрации — к регистрации, после сброса — к запросу сброса.</summary>
    private EmailAuthStep _stepBeforeCode = EmailAuthStep.Register;

    private string _email = string.Empty;
    private string _signInPassword = string.Empty;
    /// <summary>
    /// Holds both the password for a new registration and the new password for a reset, depending
    /// on the step.
    /// </summary>
    private string _newPassword = string.Empty;
    private string _code = string.Empty;
    /// <summary>
    /// Passwords start hidden; `TogglePasswordVisibilityCommand` flips this flag.
    /// </summary>
    private bool _isPasswordHidden = true;

    /// <summary>
    /// Empty means no error. `HasError` is derived from this field.
    /// </summary>
    private string _errorMessage = string.Empty;
    private string _statusMessage = string.Empty;

    /// <summary>Email, для подтверждения которого отправлен текущий код (маскированный при отображении).</summary>
    private string _codeEmail = string.Empty;

    /// <summary>Пароль, записанный в кэш между регистрацией и вводом кода (завершение после подтверждения).</summary>
    private string _codePassword = string.Empty;

    /// <summary>
    /// Sets the starting step without raising change notifications, which is enough because
    /// bindings read the initial values when they attach. Sign-in is the default step.
    /// </summary>
    public EmailAuthViewModel(EmailAuthStep initialStep = EmailAuthStep.SignIn)
    {
        _step = initialStep;
        TogglePasswordVisibilityCommand = new Command(TogglePasswordVisibility);
    }

    #region ── Шаги ──

    public EmailAuthStep Step
    {
        get => _step;
        private set
        {
            // `SetProperty` returns true only on a real change, so assigning the same step again
            // raises nothing.
            if (SetProperty(ref _step, value))
                RaiseStepDependentProperties();
        }
    }

    public bool IsSignInStep => _step == EmailAuthStep.SignIn;
    public bool IsRegisterStep => _step == EmailAuthStep.Register;
    public bool IsResetStep => _step == EmailAuthStep.ResetRequest;
    public bool IsCodeStep => _step == EmailAuthStep.Code;

    /// <summary>Поле email отображается на всех auth-шагах, кроме ввода кода (там email подтверждается неявно).</summary>
    public bool IsEmailFieldVisible => _step != EmailAuthStep.Code;

    /// <summary>Поле «новый пароль» отображается на шагах регистрации и запроса сброса.</summary>
    public bool IsNewPasswordFieldVisible => _step is EmailAuthStep.Register or EmailAuthStep.ResetRequest;

    /// <summary>
    /// `GoBack` has no case for sign-in, so calling it there does nothing.
    /// </summary>
    public bool CanGoBack => _step != EmailAuthStep.SignIn;

    public string StepTitle => _step switch
    {
        EmailAuthStep.Register => AppResource.EmailRegisterTitle,
        EmailAuthStep.ResetRequest => AppResource.PasswordResetTitle,
        EmailAuthStep.Code => AppResource.EmailCodeTitle,
        _ => AppResource.EmailSignInTitle
    };

    /// <summary>
    /// The code step has an empty subtitle, so `HasStepSubtitle` is false there.
    /// </summary>
    public string StepSubtitle => _step switch
    {
        EmailAuthStep.ResetRequest => AppResource.EmailAuthResetSubtitle,
        // Код: подпись «код отправлен на …» уже в отдельной строке (SentMessageText).
        EmailAuthStep.Code => string.Empty,
        _ => AppResource.AccountWindowSubtitle
    };

    public bool HasStepSubtitle => !string.IsNullOrEmpty(StepSubtitle);

    public string PrimaryButtonText => _step switch
    {
        EmailAuthStep.Register => AppResource.EmailRegisterButton,
        EmailAuthStep.ResetRequest => AppResource.PasswordResetRequestButton,
        EmailAuthStep.Code => AppResource.EmailCodeConfirmButton,
        _ => AppResource.EmailSignInButton
    };

    /// <summary>
    /// On the reset step the same new-password field is labelled as the new password; on other
    /// steps it uses the generic password placeholder.
    /// </summary>
    public string NewPasswordLabel =>
        _step == EmailAuthStep.ResetRequest ? AppResource.PasswordResetNewPassword : AppResource.PasswordFieldPlaceholder;

    /// <summary>
    /// The email and password inputs are kept, so an address typed on one step carries over to the
    /// next. Only messages and the countdown are reset.
    /// </summary>
    public void GoToSignIn()
    {
        StopCountdownTimer();
        ClearMessages();
        Step = EmailAuthStep.SignIn;
    }

    public void GoToRegister()
    {
        StopCountdownTimer();
        ClearMessages();
        Step = EmailAuthStep.Register;
    }

    public void GoToResetRequest()
    {
        StopCountdownTimer();
        ClearMessages();
        Step = EmailAuthStep.ResetRequest;
    }

    /// <summary>Возврат назад по flow: код → шаг отправки кода; шаг отправки → вход.</summary>
    public void GoBack()
    {
        // Register and ResetRequest go back to sign-in. The code step returns to whichever step
        // sent the code and clears the entered code, but keeps the stored code email and password.
        // The countdown is stopped, so submitting again starts a fresh one.
        switch (_step)
        {
            case EmailAuthStep.Register:
            case EmailAuthStep.ResetRequest:
                GoToSignIn();
                break;
            case EmailAuthStep.Code:
                StopCountdownTimer();
                ClearMessages();
                Code = string.Empty;
                Step = _stepBeforeCode;
                break;
        }
    }

    /// <summary>
    /// Lists every property computed from `_step`. A new step-dependent property must be added
    /// here, or its binding keeps the old value after a step change.
    /// </summary>
    private void RaiseStepDependentProperties()
    {
        OnPropertyChanged(nameof(IsSignInStep));
        OnPropertyChanged(nameof(IsRegisterStep));
        OnPropertyChanged(nameof(IsResetStep));
        OnPropertyChanged(nameof(IsCodeStep));
        OnPropertyChanged(nameof(IsEmailFieldVisible));
        OnPropertyChanged(nameof(IsNewPasswordFieldVisible));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(StepSubtitle));
        OnPropertyChanged(nameof(HasStepSubtitle));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(NewPasswordLabel));
        OnPropertyChanged(nameof(SentMessageText));
    }

    #endregion

    #region ── Поля ввода ──

    /// <summary>
    /// Any edit clears the visible messages and re-evaluates `CanRegister`, which depends on the
    /// email.
    /// </summary>
    public string Email
    {
        get => _email;
        set
        {
            if (SetProperty(ref _email, value))
            {
                ClearMessages();
                OnPropertyChanged(nameof(CanRegister));
            }
        }
    }

    /// <summary>
    /// The sign-in password does not take part in `CanRegister`, so only the messages are cleared
    /// here.
    /// </summary>
    public string SignInPassword
    {
        get => _signInPassword;
        set
        {
            if (SetProperty(ref _signInPassword, value))
                ClearMessages();
        }
    }

    /// <summary>
    /// Raises `CanRegister` because the registration form check reads this password.
    /// </summary>
    public string NewPassword
    {
        get => _newPassword;
        set
        {
            if (SetProperty(ref _newPassword, value))
            {
                ClearMessages();
                OnPropertyChanged(nameof(CanRegister));
            }
        }
    }

    /// <summary>
    /// Setting `Code` to empty from `BeginCodeStep` or `GoBack` also clears messages through this
    /// setter.
    /// </summary>
    public string Code
    {
        get => _code;
        set
        {
            if (SetProperty(ref _code, value))
                ClearMessages();
        }
    }

    /// <summary>
    /// The consent flag feeds `CanRegister`. `RegisterAsync` also checks it, so a direct call
    /// without consent still fails.
    /// </summary>
    public bool IsConsentAccepted
    {
        get => _isConsentAccepted;
        set
        {
            if (SetProperty(ref _isConsentAccepted, value))
            {
                ClearMessages();
                OnPropertyChanged(nameof(CanRegister));
            }
        }
    }

    public bool IsPasswordHidden
    {
        get => _isPasswordHidden;
        set => SetProperty(ref _isPasswordHidden, value);
    }

    /// <summary>
    /// Created in the constructor and wraps `TogglePasswordVisibility`.
    /// </summary>
    public ICommand TogglePasswordVisibilityCommand { get; }

    public void TogglePasswordVisibility() => IsPasswordHidden = !IsPasswordHidden;

    #endregion

    #region ── Статус и сообщения ──

    /// <summary>
    /// Raises `HasError` with the message so the error area shows or hides together with its text.
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// Raises `HasStatusMessage`, which is used for the "checking master password" hint during
    /// registration and reset.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    /// <summary>Кнопка основного сабмита активна, когда не выполняется другой запрос.</summary>
    public bool CanSubmit => !IsBusy;

    /// <summary>
    /// Кнопка регистрации активна, когда busy-состояние не выполняется и email+новый пароль+согласие
    /// проходят <see cref="AccountRegistrationFormState"/>.
    /// </summary>
    public bool CanRegister =>
        !IsBusy &&
        AccountRegistrationFormState.Evaluate(_email, _newPassword, _isConsentAccepted).CanSubmit;

    /// <summary>
    /// Called from every input setter, so typing dismisses an old error. Each action also calls it
    /// first.
    /// </summary>
    public void ClearMessages()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// `CanSubmit`, `CanRegister` and `CanResend` are computed from `IsBusy` and raise no
    /// notifications of their own. Changing `IsBusy` anywhere other than here would leave the
    /// buttons out of date.
    /// </summary>
    private void SetBusy(bool value)
    {
        IsBusy = value;
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(CanRegister));
        OnPropertyChanged(nameof(CanResend));
    }

    #endregion

    #region ── Шаг кода ──

    /// <summary>Маскированный email, на который отправлен код.</summary>
    public string MaskedEmail => EmailMasking.Mask(_codeEmail);

    /// <summary>Сообщение «код отправлен на …» для шага ввода кода.</summary>
    public string SentMessageText => string.Format(AppResource.EmailCodeSentMessage, MaskedEmail);

    /// <summary>Секунды до доступной повторной отправки (обратный отсчёт на шаге ввода кода).</summary>
    public int CountdownSeconds
    {
        get => _countdownSeconds;
        private set
        {
            // Both `CanResend` and the resend label depend on the remaining seconds, so each tick
            // re-raises them.
            if (SetProperty(ref _countdownSeconds, value))
            {
                OnPropertyChanged(nameof(CanResend));
                OnPropertyChanged(nameof(ResendLinkText));
            }
        }
    }

    /// <summary>Запрос повторной отправки доступен, когда таймер отсчёта истёк и не идёт другой запрос.</summary>
    public bool CanResend => _countdownSeconds <= 0 && !IsBusy;

    /// <summary>Текст кнопки повторной отправки: «Отправить код повторно» или «Отправить код повторно через N».</summary>
    public string ResendLinkText =>
        _countdownSeconds <= 0
            ? AppResource.EmailCodeResend
            : string.Format(AppResource.EmailCodeResendIn, _countdownSeconds);

    /// <summary>
    /// Переход к шагу ввода кода в нужном flow. Вызывается после успешной регистрации
    /// или после успешного запроса сброса (сессию выдадут при подтверждении кода).
    /// </summary>
    private void BeginCodeStep(EmailCodeFlow flow, string email, string password, int resendAvailableInSeconds)
    {
        // The flow, the email and the password are captured here. Resend and confirm read these
        // copies, so editing the `Email` field after a code was sent does not change the address
        // being confirmed.
        _codeFlow = flow;
        _codeEmail = email ?? string.Empty;
        _codePassword = password ?? string.Empty;
        // Sets where `GoBack` from the code step lands: registration returns to Register, reset
        // returns to ResetRequest.
        _stepBeforeCode = flow == EmailCodeFlow.Registration ? EmailAuthStep.Register : EmailAuthStep.ResetRequest;
        Code = string.Empty;
        ClearMessages();
        // `MaskedEmail` and `SentMessageText` depend on `_codeEmail`, not on the step, so they are
        // raised explicitly once it changes.
        OnPropertyChanged(nameof(MaskedEmail));
        OnPropertyChanged(nameof(SentMessageText));
        // Negative server values are clamped. For example, -5 becomes 0, so resend is available at
        // once and no timer is started.
        CountdownSeconds = Math.Max(0, resendAvailableInSeconds);
        // The countdown starts before the step switch, so the code step shows the correct resend
        // state as soon as it appears.
        StartCountdownTimer();
        Step = EmailAuthStep.Code;
        // Records the code send together with its purpose string from `GetCodePurpose`.
        AnalyticsFunnel.Step(
            "email_code_sent",
            new Dictionary<string, string> { ["purpose"] = GetCodePurpose() });
    }

    /// <summary>
    /// Always stops any previous timer first. It returns without a timer when no wait remains, and
    /// it needs the application dispatcher; without one, no timer is created and the seconds stay
    /// unchanged.
    /// </summary>
    private void StartCountdownTimer()
    {
        StopCountdownTimer();
        if (_countdownSeconds <= 0)
            return;

        if (Application.Current?.Dispatcher is { } dispatcher)
        {
            _timer = dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            // Each one-second tick counts down. Starting from 60, the value reaches 0 after 60
            // ticks, and the next tick stops the timer.
            _timer.Tick += (_, _) =>
            {
                if (CountdownSeconds > 0)
                    CountdownSeconds--;
                else
                    StopCountdownTimer();
            };
            _timer.Start();
        }
    }

    /// <summary>
    /// Safe to call repeatedly. It is used on every step change, after a confirmed code and in
    /// `Dispose`.
    /// </summary>
    private void StopCountdownTimer()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer = null;
        }
    }

    #endregion

    #region ── Действия ──

    /// <summary>
    /// Главный сабмит текущего шага: для входа — возвращает dto для финализации в popup,
    /// для регистрации и запроса сброса — переводит в шаг кода. null при ошибке или переходе между шагами.
    /// </summary>
    public async Task<EmailAuthResultDto?> SubmitAsync(CancellationToken ct = default)
    {
        // Chooses the action for the current step. Register and reset report their outcome through
        // step changes and messages, so they return null here.
        switch (_step)
        {
            case EmailAuthStep.SignIn:
                // `ConfigureAwait(true)` resumes on the captured context, so the property setters
                // after each await run where the bindings expect them.
                return await SignInAsync(ct).ConfigureAwait(true);
            case EmailAuthStep.Register:
                await RegisterAsync(ct).ConfigureAwait(true);
                return null;
            case EmailAuthStep.ResetRequest:
                await RequestPasswordResetAsync(ct).ConfigureAwait(true);
                return null;
            case EmailAuthStep.Code:
                return await ConfirmCodeAsync(ct).ConfigureAwait(true);
            default:
                return null;
        }
    }

    /// <summary>Вход email + пароль: сохраняет сессию через <see cref="TalvetecSession"/>; Dto возвращается для UI.</summary>
    public async Task<EmailAuthResultDto?> SignInAsync(CancellationToken ct = default)
    {
        // A call made while another request runs returns null without touching the messages.
        if (IsBusy) return null;

        ClearMessages();
        var email = string.Empty;
        // The normalized address is used for the request and stored with the session; the raw
        // `_email` is not used after this point.
        if (!EmailAddressRules.TryNormalize(_email, out email!, out var emailError))
        {
            ErrorMessage = AccountErrorMessages.GetEmailValidationMessage(emailError);
            TrackEmailFailed("signin", "invalid_email");
            return null;
        }

        // An empty password is rejected locally with the invalid-credentials message, so no
        // request is sent.
        if (string.IsNullOrEmpty(_signInPassword))
        {
            ErrorMessage = AppResource.EmailInvalidCredentials;
            TrackEmailFailed("signin", "empty_password");
            return null;
        }

        // Busy is set before the `try`, so the `finally` clears it on every exit path.
        SetBusy(true);
        try
        {
            var api = TalvetecSession.ApiClient;
            var result = await api.LoginAsync(email, _signInPassword, "app", ct).ConfigureAwait(true);

            // Network failure is checked before `IsSuccess`, so lost connectivity shows the
            // generic unavailable message instead of a mapped server error.
            if (result.IsNetworkError)
            {
                ErrorMessage = AppResource.EmailAuthUnavailable;
                TrackEmailFailed("signin", "network");
                return null;
            }

            if (!result.IsSuccess)
            {
                ErrorMessage = AccountErrorMessages.GetMessage(result.Error);
                // `Error?.Code` may be null; `TrackEmailFailed` records that as "unknown".
                TrackEmailFailed("signin", result.Error?.Code);
                return null;
            }

            var dto = result.Value;
            // Tokens are stored only when the response carries a session. The DTO is returned and
            // success is recorded either way.
            if (dto?.Session != null)
                await SaveSessionAsync(dto, email).ConfigureAwait(true);

            AnalyticsFunnel.Step("email_auth_succeeded", new Dictionary<string, string> { ["step"] = "signin" });
            return dto;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through `ct`, ends up here and is shown as the
            // unavailable message.
            Trace.WriteLine($"[EmailAuthViewModel] SignIn error: {ex.Message}");
            ErrorMessage = AppResource.EmailAuthUnavailable;
            TrackEmailFailed("signin", "exception");
            return null;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Регистрация email + пароль. Сначала проверяет, что новый пароль не совпадает с мастер-паролем
    /// (совпадение блокирует сабмит до запроса регистрации).
    /// Успешная регистрация переводит на шаг ввода кода подтверждения — сессия устанавливается после подтверждения.
    /// </summary>
    public async Task<bool> RegisterAsync(CancellationToken ct = default)
    {
        // Checks run in this order: busy guard, consent, email, password policy, master-password
        // comparison, then the API call. The local checks run before busy is set.
        if (IsBusy) return false;

        ClearMessages();
        if (!_isConsentAccepted)
        {
            ErrorMessage = AppResource.EmailConsentRequired;
            TrackEmailFailed("register", "consent_required");
            return false;
        }

        string email;
        if (!EmailAddressRules.TryNormalize(_email, out email!, out var emailError))
        {
            ErrorMessage = AccountErrorMessages.GetEmailValidationMessage(emailError);
            TrackEmailFailed("register", "invalid_email");
            return false;
        }

        // The policy is evaluated together with the normalized email, so its result can depend on
        // the address.
        var passwordPolicy = AccountPasswordPolicy.Evaluate(_newPassword, email);
        if (!passwordPolicy.IsValid)
        {
            // Only the first violation is shown.
            ErrorMessage = GetFirstPasswordViolationMessage(passwordPolicy);
            TrackEmailFailed("register", "password_policy");
            return false;
        }

        SetBusy(true);
        try
        {
            // Проверка на мастер-пароль: если новый пароль совпадает с текущим master — регистрация запрещена.
            StatusMessage = AppResource.EmailCheckingMasterPassword;
            // The new password is compared with the master password before any account request, so
            // a match never reaches the server.
            var coordinator = CreateSharedVaultKeyService();
            bool matches = await coordinator.VerifyMasterPasswordAsync(_newPassword, ct).ConfigureAwait(true);
            // Returning here leaves the "checking" status set, but the `finally` block clears it.
            if (matches)
            {
                ErrorMessage = AppResource.EmailPasswordMatchesMasterPassword;
                TrackEmailFailed("register", "matches_master_password");
                return false;
            }

            // Clears the checking hint before the network call so it does not describe the wrong
            // operation.
            StatusMessage = string.Empty;

            var api = TalvetecSession.ApiClient;
            var result = await api.RegisterAsync(email, _newPassword, true, "app", ct).ConfigureAwait(true);

            if (result.IsNetworkError)
            {
                ErrorMessage = AppResource.EmailAuthUnavailable;
                TrackEmailFailed("register", "network");
                return false;
            }

            if (!result.IsSuccess)
            {
                ErrorMessage = AccountErrorMessages.GetMessage(result.Error);
                TrackEmailFailed("register", result.Error?.Code);
                return false;
            }

            // Falls back to 60 seconds when the response has no resend delay; `BeginCodeStep`
            // clamps the value.
            BeginCodeStep(EmailCodeFlow.Registration, email, _newPassword,
                result.Value?.ResendAvailableInSeconds ?? 60);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[EmailAuthViewModel] Register error: {ex.Message}");
            ErrorMessage = AppResource.EmailAuthUnavailable;
            TrackEmailFailed("register", "exception");
            return false;
        }
        finally
        {
            // Clears the status on every exit path, including early returns and exceptions.
            StatusMessage = string.Empty;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Запрос сброса пароля: отправляет код на указанный email и переводит на шаг ввода кода
    /// с новым паролем — установка пароля и вход произойдут после подтверждения кода.
    /// </summary>
    public async Task<bool> RequestPasswordResetAsync(CancellationToken ct = default)
    {
        // Unlike registration, no consent is required. The new password is validated and checked
        // now, although the reset request sends only the email; the password travels through
        // `_codePassword` to `ConfirmCodeAsync`.
        if (IsBusy) return false;

        ClearMessages();
        string email;
        if (!EmailAddressRules.TryNormalize(_email, out email!, out var emailError))
        {
            ErrorMessage = AccountErrorMessages.GetEmailValidationMessage(emailError);
            TrackEmailFailed("reset", "invalid_email");
            return false;
        }

        var passwordPolicy = AccountPasswordPolicy.Evaluate(_newPassword, email);
        if (!passwordPolicy.IsValid)
        {
            ErrorMessage = GetFirstPasswordViolationMessage(passwordPolicy);
            TrackEmailFailed("reset", "password_policy");
            return false;
        }

        SetBusy(true);
        try
        {
            StatusMessage = AppResource.EmailCheckingMasterPassword;
            var coordinator = CreateSharedVaultKeyService();
            bool matches = await coordinator.VerifyMasterPasswordAsync(_newPassword, ct).ConfigureAwait(true);
            if (matches)
            {
                ErrorMessage = AppResource.EmailPasswordMatchesMasterPassword;
                TrackEmailFailed("reset", "matches_master_password");
                return false;
            }

            StatusMessage = string.Empty;

            var api = TalvetecSession.ApiClient;
            // Only the email is sent at this stage.
            var result = await api.RequestPasswordResetAsync(email, "app", ct).ConfigureAwait(true);

            if (result.IsNetworkError)
            {
                ErrorMessage = AppResource.EmailAuthUnavailable;
                TrackEmailFailed("reset", "network");
                return false;
            }

            if (!result.IsSuccess)
            {
                ErrorMessage = AccountErrorMessages.GetMessage(result.Error);
                TrackEmailFailed("reset", result.Error?.Code);
                return false;
            }

            // Stores the reset flow so confirmation calls the reset-confirm API with the captured
            // password.
            BeginCodeStep(EmailCodeFlow.PasswordReset, email, _newPassword,
                result.Value?.ResendAvailableInSeconds ?? 60);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[EmailAuthViewModel] RequestPasswordReset error: {ex.Message}");
            ErrorMessage = AppResource.EmailAuthUnavailable;
            TrackEmailFailed("reset", "exception");
            return false;
        }
        finally
        {
            StatusMessage = string.Empty;
            SetBusy(false);
        }
    }

    /// <summary>Повторная отправка кода подтверждения выбранного flow (registration или password reset).</summary>
    public async Task<bool> ResendCodeAsync(CancellationToken ct = default)
    {
        // `CanResend` already includes `!IsBusy`; a click during the countdown returns false with
        // no request.
        if (!CanResend || IsBusy) return false;
        ClearMessages();

        SetBusy(true);
        try
        {
            var api = TalvetecSession.ApiClient;
            // For reset, a resend repeats the reset request for the stored email. Registration has
            // its own resend endpoint.
            ApiResult<VerificationCodeSentDto> result = _codeFlow == EmailCodeFlow.Registration
                ? await api.ResendRegistrationCodeAsync(_codeEmail, "app", ct).ConfigureAwait(true)
                : await api.RequestPasswordResetAsync(_codeEmail, "app", ct).ConfigureAwait(true);

            if (result.IsNetworkError)
            {
                ErrorMessage = AppResource.EmailAuthUnavailable;
                TrackEmailFailed("resend", "network");
                return false;
            }

            if (!result.IsSuccess)
            {
                ErrorMessage = AccountErrorMessages.GetMessage(result.Error);
                TrackEmailFailed("resend", result.Error?.Code);
                return false;
            }

            // Restarts the countdown from the server value, or 60 if it is missing. This value is
            // not clamped as it is in `BeginCodeStep`; anything at or below zero means resend is
            // available and no timer starts.
            CountdownSeconds = result.Value?.ResendAvailableInSeconds ?? 60;
            StartCountdownTimer();
            AnalyticsFunnel.Step(
                "email_code_resent",
                new Dictionary<string, string> { ["purpose"] = GetCodePurpose() });
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[EmailAuthViewModel] Resend error: {ex.Message}");
            ErrorMessage = AppResource.EmailAuthUnavailable;
            TrackEmailFailed("resend", "exception");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Подтверждение 6-значного кода для выбранного flow: регистрация подтверждает email и активирует учётку
    /// (установка сессии), сброс — устанавливает новый пароль и начинает вход. DTO возвращается для финализации.
    /// </summary>
    public async Task<EmailAuthResultDto?> ConfirmCodeAsync(CancellationToken ct = default)
    {
        if (IsBusy) return null;
        ClearMessages();

        // The normalized code, not the raw input, is sent. Invalid input never reaches the server.
        if (!VerificationCodeInput.TryNormalize(_code, out var code))
        {
            ErrorMessage = AppResource.EmailCodeInvalidFormat;
            TrackEmailFailed("code", "invalid_code_format");
            return null;
        }

        SetBusy(true);
        try
        {
            var api = TalvetecSession.ApiClient;
            // The stored flow picks the endpoint. Reset confirmation also sends the password
            // captured when the code was requested.
            var result = _codeFlow == EmailCodeFlow.Registration
                ? await api.ConfirmRegistrationAsync(_codeEmail, code, "app", ct).ConfigureAwait(true)
                : await api.ConfirmPasswordResetAsync(_codeEmail, code, _codePassword, "app", ct).ConfigureAwait(true);

            if (result.IsNetworkError)
            {
                ErrorMessage = AppResource.EmailAuthUnavailable;
                TrackEmailFailed("code", "network");
                return null;
            }

            if (!result.IsSuccess)
            {
                ErrorMessage = AccountErrorMessages.GetMessage(result.Error);
                TrackEmailFailed("code", result.Error?.Code);
                return null;
            }

            // On failure the step stays on code entry and the countdown keeps running, so the user
            // can retry or resend. Only success stops the timer.
            var dto = result.Value;
            if (dto?.Session != null)
                await SaveSessionAsync(dto, _codeEmail).ConfigureAwait(true);

            StopCountdownTimer();
            AnalyticsFunnel.Step(
                "email_code_confirmed",
                new Dictionary<string, string> { ["purpose"] = GetCodePurpose() });
            return dto;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[EmailAuthViewModel] Confirm error: {ex.Message}");
            ErrorMessage = AppResource.EmailAuthUnavailable;
            TrackEmailFailed("code", "exception");
            return null;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Callers check `Session` for null first, which the `!` relies on. The email stored is the
    /// normalized sign-in address or the stored code email.
    /// </summary>
    private static async Task SaveSessionAsync(EmailAuthResultDto dto, string email)
    {
        var tokens = dto.Session!;
        var tokenSet = new SessionTokenSet(
            tokens.AccessToken,
            tokens.AccessTokenExpiresAt,
            tokens.RefreshToken,
            tokens.RefreshTokenExpiresAt,
            tokens.SessionExpiresAt,
            email);
        await TalvetecSession.SaveSessionAsync(tokenSet);
    }

    /// <summary>
    /// Maps the flow to the analytics purpose. Any value other than the two named flows is reported
    /// as "add_email".
    /// </summary>
    private string GetCodePurpose() => _codeFlow switch
    {
        EmailCodeFlow.Registration => "registration",
        EmailCodeFlow.PasswordReset => "reset",
        _ => "add_email"
    };

    /// <summary>
    /// A null or empty reason is recorded as "unknown", so every failure event carries a reason.
    /// </summary>
    private static void TrackEmailFailed(string step, string? reason) =>
        AnalyticsFunnel.Step(
            "email_auth_failed",
            new Dictionary<string, string>
            {
                ["step"] = step,
                ["reason"] = string.IsNullOrEmpty(reason) ? "unknown" : reason
            });

    /// <summary>
    /// Only the first violation is turned into a message; with several violations the user sees one
    /// at a time. An empty list falls back to the "too_short" key.
    /// </summary>
    private static string GetFirstPasswordViolationMessage(PasswordPolicyResult passwordPolicy)
    {
        string first = passwordPolicy.Violations.Count > 0
            ? passwordPolicy.Violations[0]
            : "too_short";
        return AccountErrorMessages.GetPasswordViolationMessage(first);
    }

    #endregion

    /// <summary>
    /// Stops the countdown so no tick changes properties after disposal.
    /// </summary>
    public void Dispose()
    {
        StopCountdownTimer();
    }
}
