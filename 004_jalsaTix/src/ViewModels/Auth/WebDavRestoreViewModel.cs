/*
 * Runs a two-step WebDAV vault restore. The connect stage probes the host with the typed
 * credentials, and the second stage asks for the existing master password or a new one, depending
 * on what the probe found. Each probe takes an increasing m_version, so a probe overtaken by a
 * field edit, a newer probe or leaving the page drops its result. A connected probe stores the
 * form snapshot it tested, and ContinueAsync moves on only while the current form equals it.
 * RestoreAsync calls the vault for v1 or v2, tracks the outcome outside the sandbox and maps it to
 * an error text or PIN setup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Security;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;

namespace jalsaTix.ViewModels.Auth;

/// <summary>
/// Экран восстановления хранилища из WebDAV. Двухшаговый: сначала подключение, затем мастер-пароль
/// (хранилище v2) или новый пароль (хранилище v1). Доступность адреса проверяется на расфокусе
/// поля пароля, по Enter и при продолжении.
/// </summary>
public sealed class WebDavRestoreViewModel : AuthViewModelBase
{
    /// <summary>Лимит проверок по кнопке Продолжить.</summary>
    private const int MaxContinueChecks = 3;

    /// <summary>Таймаут одной проверки.</summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared flow context that supplies the vault service, the navigator and the sandbox flag that
    /// suppresses analytics.
    /// </summary>
    private readonly AuthFlowContext m_context;
    private WebDavRestoreStage m_stage;
    private string m_host = string.Empty;
    private string m_user = string.Empty;
    private string m_password = string.Empty;
    private string m_masterPassword = string.Empty;
    private string m_newPassword = string.Empty;
    private string m_newPasswordRepeat = string.Empty;
    /// <summary>
    /// Starts as the evaluation of two empty passwords, so CanRestore can read CanSave before the
    /// view assigns a real state.
    /// </summary>
    private MasterPasswordFormState m_newPasswordState = MasterPasswordFormState.Evaluate(string.Empty, string.Empty, null);
    private bool m_isChecking;
    private bool m_isRestoring;
    private string? m_successText;
    private string? m_errorText;
    /// <summary>
    /// Form snapshot that last probed as Connected or ConnectedLegacy; it becomes null after any
    /// other result or any connection-field edit.
    /// </summary>
    private WebDavFormSnapshot? m_connectedSnapshot;
    /// <summary>
    /// Status of the last completed probe; ContinueAsync reads it only while m_connectedSnapshot
    /// matches the form, so only the two connected values matter there.
    /// </summary>
    private WebDavConnectionStatus m_connectedStatus;
    /// <summary>
    /// Generation counter: each probe takes ++m_version and CancelCheck bumps it too, so a probe
    /// whose captured number no longer matches discards its result.
    /// </summary>
    private int m_version;
    /// <summary>
    /// Cancellation source of the probe in flight, cancelled by CancelCheck; a probe clears it only
    /// if it still owns it.
    /// </summary>
    private CancellationTokenSource? m_checkCts;
    /// <summary>
    /// Task of the most recent started probe, awaited by ContinueAsync while IsChecking is set; it
    /// is not cleared when the probe completes.
    /// </summary>
    private Task? m_checkTask;

    public WebDavRestoreViewModel(AuthFlowContext context)
    {
        m_context = context;
    }

    public WebDavRestoreStage Stage
    {
        get => m_stage;
        private set
        {
            if (SetProperty(ref m_stage, value))
            {
                // Every flag and text derived from the stage is a computed property without its
                // own setter, so all of them are announced here.
                OnPropertiesChanged(
                    nameof(IsConnectStage),
                    nameof(IsSecondStage),
                    nameof(IsVaultPasswordStage),
                    nameof(IsNewMasterStage),
                    nameof(IsStandardTitleVisible),
                    nameof(StepNumber),
                    nameof(StepText),
                    nameof(TitleText),
                    nameof(SubtitleText),
                    nameof(IsSuccessVisible),
                    nameof(IsCheckingVisible),
                    nameof(CanRestore));
            }
        }
    }

    public bool IsConnectStage => m_stage == WebDavRestoreStage.Connect;

    public bool IsSecondStage => m_stage != WebDavRestoreStage.Connect;

    public bool IsVaultPasswordStage => m_stage == WebDavRestoreStage.VaultPassword;

    public bool IsNewMasterStage => m_stage == WebDavRestoreStage.NewMasterPassword;

    public bool IsStandardTitleVisible => !IsNewMasterStage;

    public int StepNumber => IsConnectStage ? 1 : 2;

    public string StepText => m_stage switch
    {
        WebDavRestoreStage.VaultPassword => AppResource.AuthStepVaultPassword,
        WebDavRestoreStage.NewMasterPassword => AppResource.AuthStepNewMaster,
        _ => AppResource.AuthStepConnectThenMaster,
    };

    public string TitleText => m_stage switch
    {
        WebDavRestoreStage.VaultPassword => AppResource.WebDavMasterTitle,
        WebDavRestoreStage.NewMasterPassword => AppResource.VaultRestoreOnlyV1Title,
        _ => AppResource.VaultRestoreWebDavTitle,
    };

    /// <summary>Подпись второго экрана по версии найденного хранилища: v2 ждёт мастер, v1 — новый.</summary>
    public string SubtitleText => m_stage switch
    {
        WebDavRestoreStage.VaultPassword => AppResource.WebDavMasterSubtitle,
        WebDavRestoreStage.NewMasterPassword => AppResource.VaultRestoreOnlyV1Message,
        _ => AppResource.WebDavRestoreSubtitle,
    };

    public string Host
    {
        get => m_host;
        set
        {
            // Null from the binding is stored as empty, so trimming and snapshots never see null.
            if (SetProperty(ref m_host, value ?? string.Empty))
            {
                // Any change to host, user or password discards the previous probe result.
                OnConnectionFieldChanged();
            }
        }
    }

    public string User
    {
        get => m_user;
        set
        {
            if (SetProperty(ref m_user, value ?? string.Empty))
            {
                OnConnectionFieldChanged();
            }
        }
    }

    public string Password
    {
        get => m_password;
        set
        {
            if (SetProperty(ref m_password, value ?? string.Empty))
            {
                OnConnectionFieldChanged();
            }
        }
    }

    public string MasterPassword
    {
        get => m_masterPassword;
        set
        {
            if (SetProperty(ref m_masterPassword, value ?? string.Empty))
            {
                // Typing clears a wrong-password message and re-announces whether Restore is
                // available.
                ErrorText = null;
                OnPropertyChanged(nameof(CanRestore));
            }
        }
    }

    public string NewPassword
    {
        get => m_newPassword;
        set
        {
            if (SetProperty(ref m_newPassword, value ?? string.Empty))
            {
                // Only the error is cleared here; CanRestore on the new-password stage follows
                // NewPasswordState, which is assigned through its own setter.
                ErrorText = null;
            }
        }
    }

    public string NewPasswordRepeat
    {
        get => m_newPasswordRepeat;
        set
        {
            if (SetProperty(ref m_newPasswordRepeat, value ?? string.Empty))
            {
                ErrorText = null;
            }
        }
    }

    public MasterPasswordFormState NewPasswordState
    {
        get => m_newPasswordState;
        set
        {
            // A null state is ignored, which keeps m_newPasswordState non-null for CanRestore.
            if (value != null && SetProperty(ref m_newPasswordState, value))
            {
                OnPropertyChanged(nameof(CanRestore));
            }
        }
    }

    public bool IsChecking
    {
        get => m_isChecking;
        private set
        {
            if (SetProperty(ref m_isChecking, value))
            {
                OnPropertyChanged(nameof(IsCheckingVisible));
            }
        }
    }

    /// <summary>
    /// The spinner stays hidden on the second stage even while a probe is still flagged as running.
    /// </summary>
    public bool IsCheckingVisible => m_isChecking && IsConnectStage;

    public bool IsRestoring
    {
        get => m_isRestoring;
        private set
        {
            if (SetProperty(ref m_isRestoring, value))
            {
                // A running restore disables the fields, Back, Continue and Restore together.
                OnPropertiesChanged(nameof(AreFieldsEnabled), nameof(CanGoBack),
                    nameof(CanRestore), nameof(CanContinue));
            }
        }
    }

    public bool AreFieldsEnabled => !m_isRestoring;

    public bool CanGoBack => !m_isRestoring;

    public string? SuccessText
    {
        get => m_successText;
        private set
        {
            if (SetProperty(ref m_successText, value))
            {
                OnPropertyChanged(nameof(IsSuccessVisible));
            }
        }
    }

    /// <summary>
    /// Success text is kept after moving on, so it shows again when Back returns to the connect
    /// stage.
    /// </summary>
    public bool IsSuccessVisible => IsConnectStage && !string.IsNullOrEmpty(m_successText);

    public string? ErrorText
    {
        get => m_errorText;
        private set
        {
            if (SetProperty(ref m_errorText, value))
            {
                OnPropertyChanged(nameof(IsErrorVisible));
            }
        }
    }

    public bool IsErrorVisible => !string.IsNullOrEmpty(m_errorText);

    public bool CanContinue => !m_isRestoring && !string.IsNullOrWhiteSpace(m_host);

    /// <summary>
    /// Restore is never possible on the connect stage; v2 needs a non-empty master password, and v1
    /// needs the new-password form to report CanSave.
    /// </summary>
    public bool CanRestore => !m_isRestoring && m_stage switch
    {
        WebDavRestoreStage.VaultPassword => !string.IsNullOrEmpty(m_masterPassword),
        WebDavRestoreStage.NewMasterPassword => m_newPasswordState.CanSave,
        _ => false,
    };

    public event EventHandler? MasterPasswordRejected;

    /// <summary>Проверка на расфокусе поля пароля: условия и дедупликация — в сервисе.</summary>
    public Task OnPasswordUnfocusedAsync()
    {
        return CheckOnTriggerAsync(WebDavCheckTrigger.PasswordUnfocused);
    }

    /// <summary>Проверка по Enter на любом поле экрана.</summary>
    public Task OnEnterPressedAsync()
    {
        return CheckOnTriggerAsync(WebDavCheckTrigger.EnterPressed);
    }

    /// <summary>
    /// Продолжение со стадии подключения: дожидается идущей проверки, при необходимости проверяет
    /// адрес и переходит на второй экран по версии найденного хранилища.
    /// </summary>
    public async Task ContinueAsync()
    {
        // Ignored while restoring or once the second stage is already shown.
        if (m_isRestoring || !IsConnectStage)
        {
            return;
        }

        // An unparsable host fails at once with the invalid-address error, without starting a
        // probe.
        if (!WebDavConnectionDecision.TryParseHost(m_host, out var uri))
        {
            SuccessText = null;
            ErrorText = AppResource.WebDavErrorInvalidAddress;
            return;
        }

        // Up to three rounds, because a round can end with no result when its probe is overtaken,
        // for example by a field edit while awaiting; the next round then probes again.
        for (var attempt = 0; attempt < MaxContinueChecks && IsConnectStage; attempt++)
        {
            // Waits for a probe already started by blur or Enter so its result is reused; it loops
            // in case another probe started in the meantime.
            while (m_isChecking && m_checkTask is { } running)
            {
                await running;
            }

            // The stage may have changed during the await, so it is checked again before acting.
            if (!IsConnectStage)
            {
                return;
            }

            // Probes only when the form differs from the last connected snapshot; after Back with
            // unchanged fields, no network call is made.
            if (!IsConnectedFor(CurrentSnapshot()))
            {
                await StartCheckAsync(CurrentSnapshot());
            }

            if (!IsConnectStage)
            {
                return;
            }

            if (IsConnectedFor(CurrentSnapshot()))
            {
                ErrorText = null;
                // Connected means a v2 vault, which needs the master password; ConnectedLegacy is
                // the only other status that stores a snapshot, and it leads to a new password.
                Stage = m_connectedStatus == WebDavConnectionStatus.Connected
                    ? WebDavRestoreStage.VaultPassword
                    : WebDavRestoreStage.NewMasterPassword;
                return;
            }
            // A probe that reported an error ends Continue; the user has to change something or
            // press it again.
            if (IsErrorVisible)
            {
                return;
            }
        }
    }

    /// <summary>Кнопка «Назад»: второй экран — на первый; первый — уход со страницы.</summary>
    public WebDavBackResult GoBack()
    {
        if (m_isRestoring)
        {
            return WebDavBackResult.Ignored;
        }

        if (!IsConnectStage)
        {
            // Leaving the second stage wipes the typed passwords and the error but keeps
            // m_connectedSnapshot, so Continue with the same fields moves forward without a new
            // probe.
            MasterPassword = string.Empty;
            NewPassword = string.Empty;
            NewPasswordRepeat = string.Empty;
            ErrorText = null;
            Stage = WebDavRestoreStage.Connect;
            return WebDavBackResult.SteppedBack;
        }

        // Leaving the page cancels any probe so its result is never applied afterwards.
        CancelCheck();
        return WebDavBackResult.LeavePage;
    }

    /// <summary>
    /// Восстановление из WebDAV: v2 — по мастер-паролю, v1 — с новым паролем; успех ведёт к
    /// назначению PIN.
    /// </summary>
    public async Task RestoreAsync()
    {
        // The host is parsed again because the restore needs the Uri; CanRestore already excludes
        // the connect stage and a running restore.
        if (!CanRestore ||
            !WebDavConnectionDecision.TryParseHost(m_host, out var uri) || uri == null)
        {
            return;
        }

        // Set before any await so that a second tap sees CanRestore as false; the finally block
        // resets it on every exit path.
        IsRestoring = true;
        ErrorText = null;
        // The vault version is fixed from the stage before any await, so the call made and the
        // analytics label agree.
        var isV1 = IsNewMasterStage;
        var parameters = BuildParams(CurrentSnapshot(), uri);
        try
        {
            // Only the v1 path, which sets a new password, shows the new-password warning;
            // declining it returns without calling the vault.
            if (isV1 && !await NewPasswordWarningService.ConfirmAsync(m_newPasswordState.Evaluation,
                    NewPasswordContext.MasterPassword))
            {
                TrackRestoreResult(isV1, "weak_warning_declined");
                return;
            }

            WebDavRestoreResult result;
            try
            {
                result = isV1
                    ? await m_context.Vault.RestoreFromWebDavV1Async(parameters, m_newPassword)
                    : await m_context.Vault.RestoreFromWebDavV2Async(parameters, m_masterPassword);
            }
            catch (Exception)
            {
                // Any exception from the vault call is shown as a generic restore failure and is
                // not passed on to the caller.
                ErrorText = AppResource.VaultRestoreFailed;
                TrackRestoreResult(isV1, "error");
                return;
            }

            // LocalVaultAlreadyExists gets its own analytics label but falls to the generic
            // failure text in ApplyRestoreResultAsync.
            TrackRestoreResult(isV1, result.Kind switch
            {
                WebDavRestoreResultKind.Completed => "completed",
                WebDavRestoreResultKind.WrongPassword => "wrong_password",
                WebDavRestoreResultKind.RemoteHeaderInvalid => "header_invalid",
                WebDavRestoreResultKind.InsufficientMemory => "insufficient_memory",
                WebDavRestoreResultKind.LocalVaultAlreadyExists => "local_exists",
                _ => "failed",
            });

            await ApplyRestoreResultAsync(result);
        }
        finally
        {
            IsRestoring = false;
        }
    }

    /// <summary>Итог восстановления в аналитику; в песочнице не отправляется.</summary>
    private void TrackRestoreResult(bool isV1, string result)
    {
        // Sandbox sessions send no analytics.
        if (m_context.IsSandbox)
        {
            return;
        }

        AnalyticsFunnel.Step("webdav_restore_result", new System.Collections.Generic.Dictionary<string, string>
        {
            ["vault_version"] = isV1 ? "v1" : "v2",
            ["result"] = result,
        });
    }

    /// <summary>Итог проверки адреса в аналитику; в песочнице не отправляется.</summary>
    private void TrackProbe(string result)
    {
        if (m_context.IsSandbox)
        {
            return;
        }

        AnalyticsFunnel.Step("webdav_restore_probe", new System.Collections.Generic.Dictionary<string, string>
        {
            ["result"] = result,
        });
    }

    private async Task ApplyRestoreResultAsync(WebDavRestoreResult result)
    {
        switch (result.Kind)
        {
            case WebDavRestoreResultKind.Completed:
                // The typed passwords are wiped before navigating to PIN setup.
                MasterPassword = string.Empty;
                NewPassword = string.Empty;
                NewPasswordRepeat = string.Empty;
                await m_context.Navigator.ShowPinSetupAfterRestoreAsync();
                break;
            case WebDavRestoreResultKind.WrongPassword:
                ErrorText = AppResource.VaultRestoreWrongPassword;
                // The error text is already set when subscribers are notified of the rejection.
                MasterPasswordRejected?.Invoke(this, EventArgs.Empty);
                break;
            case WebDavRestoreResultKind.RemoteHeaderInvalid:
                ErrorText = AppResource.VaultRemoteHeaderInvalidMessage;
                break;
            case WebDavRestoreResultKind.InsufficientMemory:
                ErrorText = AuthPlatformText.InsufficientMemory();
                break;
            default:
                ErrorText = AppResource.VaultRestoreFailed;
                break;
        }
    }

    /// <summary>Общий триггер проверки: условия и дедупликация — в <see cref="WebDavConnectionDecision"/>.</summary>
    private Task CheckOnTriggerAsync(WebDavCheckTrigger trigger)
    {
        // Triggers are ignored off the connect stage and during a restore.
        if (!IsConnectStage || m_isRestoring)
        {
            return Task.CompletedTask;
        }

        var snapshot = CurrentSnapshot();
        // WebDavConnectionDecision decides whether to probe, given the trigger, the current and
        // last connected snapshots, and whether a probe is running.
        return !WebDavConnectionDecision.ShouldCheck(trigger, snapshot, m_connectedSnapshot, m_isChecking)
            ? Task.CompletedTask
            : StartCheckAsync(snapshot);
    }

    private Task StartCheckAsync(WebDavFormSnapshot snapshot)
    {
        // An unparsable host is reported and tracked as invalid_url without a network call;
        // m_checkTask then keeps pointing at the previous probe.
        if (!WebDavConnectionDecision.TryParseHost(snapshot.Host, out var uri) || uri == null)
        {
            SuccessText = null;
            ErrorText = AppResource.WebDavErrorInvalidAddress;
            TrackProbe("invalid_url");
            return Task.CompletedTask;
        }

        // The task is stored so that ContinueAsync can await a probe started by another trigger.
        return m_checkTask = CheckAsync(snapshot, uri);
    }

    private async Task CheckAsync(WebDavFormSnapshot snapshot, Uri uri)
    {
        // Taking a new number here makes any older probe still in flight stale, even without
        // CancelCheck.
        var version = ++m_version;
        SuccessText = null;
        ErrorText = null;
        IsChecking = true;
        // The 30-second timeout cancels through the linked source, which CancelCheck can also
        // cancel directly.
        using var timeout = new CancellationTokenSource(CheckTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
        m_checkCts = linked;
        WebDavServerProbe probe;
        try
        {
            probe = await m_context.Vault.ProbeWebDavAsync(BuildParams(snapshot, uri), linked.Token);
        }
        catch (Exception)
        {
            // Any failure, including cancellation by timeout or by CancelCheck, counts as an
            // unreachable server; a probe cancelled by CancelCheck is then dropped by the version
            // check.
            probe = new WebDavServerProbe(WebDavServerProbeResult.Unreachable, WebDavProbeFailure.Unreachable, null);
        }
        finally
        {
            // Clears the field only if a newer probe has not already replaced it with its own
            // source.
            if (ReferenceEquals(m_checkCts, linked))
            {
                m_checkCts = null;
            }
        }

        if (version != m_version)
        {
            return; // устаревшая проверка: результат бывшего снимка формы не назначается
        }

        // Only the current probe clears IsChecking; for a stale probe, CancelCheck or the newer
        // probe owns the flag.
        IsChecking = false;
        var status = WebDavConnectionDecision.StatusFor(probe);
        // A None status from the decision helper is shown and tracked as Unreachable.
        var effective = status == WebDavConnectionStatus.None
            ? WebDavConnectionStatus.Unreachable
            : status;
        // Any status not listed here is tracked under its enum name in lower case.
        TrackProbe(effective switch
        {
            WebDavConnectionStatus.Connected => "has_v2",
            WebDavConnectionStatus.ConnectedLegacy => "only_v1",
            WebDavConnectionStatus.NotFound => "empty",
            WebDavConnectionStatus.Unauthorized => "unauthorized",
            WebDavConnectionStatus.HeaderInvalid => "header_invalid",
            WebDavConnectionStatus.Unreachable => "unreachable",
            _ => effective.ToString().ToLowerInvariant(),
        });
        ApplyStatus(snapshot, effective, probe.LastModified);
    }

    private void ApplyStatus(WebDavFormSnapshot snapshot, WebDavConnectionStatus status, DateTimeOffset? modified)
    {
        // The snapshot is reset first so that only the two connected statuses leave one behind;
        // the status itself is stored in every case.
        m_connectedSnapshot = null;
        m_connectedStatus = status;
        switch (status)
        {
            case WebDavConnectionStatus.Connected:
            case WebDavConnectionStatus.ConnectedLegacy:
                m_connectedSnapshot = snapshot;
                SuccessText = FormatSuccess(status, modified);
                break;
            case WebDavConnectionStatus.NotFound:
                ErrorText = AppResource.WebDavErrorNotFound;
                break;
            case WebDavConnectionStatus.Unauthorized:
                ErrorText = AppResource.WebDavErrorUnauthorized;
                break;
            case WebDavConnectionStatus.HeaderInvalid:
                ErrorText = AppResource.VaultRemoteHeaderInvalidMessage;
                break;
            default:
                ErrorText = AppResource.WebDavErrorUnreachable;
                break;
        }
    }

    private static string FormatSuccess(WebDavConnectionStatus status, DateTimeOffset? modified)
    {
        var appName = AppBranding.AppName;
        // With a date, the server timestamp is shown in local time as a short date in the current
        // culture; without one, a dateless message is used, and both take the app name first.
        var text = modified is { } date
            ? string.Format(AppResource.WebDavConnectedFound, appName,
                date.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture))
            : string.Format(AppResource.WebDavConnectedFoundNoDate, appName);
        // A legacy v1 result adds the legacy note on a new line.
        return status == WebDavConnectionStatus.ConnectedLegacy ? text + "\n" + AppResource.WebDavLegacyNote : text;
    }

    private void OnConnectionFieldChanged()
    {
        // Edits cancel a running probe and forget the connected snapshot, so Continue must probe
        // the new values.
        CancelCheck();
        m_connectedSnapshot = null;
        SuccessText = null;
        ErrorText = null;
        OnPropertyChanged(nameof(CanContinue));
    }

    private void CancelCheck()
    {
        // Bumping the version makes the in-flight probe discard its result even if it completes
        // before seeing the cancel.
        m_version++;
        m_checkCts?.Cancel();
        m_checkCts = null;
        IsChecking = false;
    }

    private bool IsConnectedFor(WebDavFormSnapshot snapshot)
    {
        return m_connectedSnapshot != null && m_connectedSnapshot.Equals(snapshot);
    }

    private WebDavFormSnapshot CurrentSnapshot()
    {
        // Only the host is trimmed, so a host that differs just by surrounding spaces gives an
        // equal snapshot; user and password are used exactly as typed.
        return new WebDavFormSnapshot(m_host.Trim(), m_user, m_password);
    }

    private static WebDavClientParams BuildParams(WebDavFormSnapshot snapshot, Uri uri)
    {
        // The same snapshot values are used for both probing and restoring.
        return new WebDavClientParams
        {
            BaseAddress = uri,
            Username = snapshot.User,
            Password = snapshot.Password,
        };
    }
}
