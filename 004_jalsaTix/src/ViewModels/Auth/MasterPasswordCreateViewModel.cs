/*
 * Backs the master password creation form. Password and Repeat are plain inputs, while State holds
 * a MasterPasswordFormState assigned from outside and CanSave combines it with IsBusy. SaveAsync
 * first asks NewPasswordWarningService to confirm the strength evaluation. It then saves a legacy
 * master password or creates a v2 vault through the context's Vault, and on success hands over to
 * the navigator. Funnel events are sent unless the context is a sandbox.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Security;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;

namespace jalsaTix.ViewModels.Auth;

public sealed class MasterPasswordCreateViewModel : AuthViewModelBase
{
    private readonly AuthFlowContext m_context;
    private readonly bool m_isVaultV2Creation;
    private bool m_isBusy;
    private string? m_errorText;
    private bool m_isShownTracked;
    private string m_password = string.Empty;
    private string m_repeat = string.Empty;
    /// <summary>
    /// Evaluated for two empty inputs, so State starts non-null, and the setter keeps it that way
    /// by ignoring null.
    /// </summary>
    private MasterPasswordFormState m_state = MasterPasswordFormState.Evaluate(string.Empty, string.Empty);

    public MasterPasswordCreateViewModel(AuthFlowContext context, bool isVaultV2Creation)
    {
        m_context = context;
        m_isVaultV2Creation = isVaultV2Creation;
    }

    public event EventHandler? PasswordChangeRequested;
    public string Password
    {
        get => m_password;
        set
        {
            // Null becomes empty, and any real edit clears the previous error.
            if (SetProperty(ref m_password, value ?? string.Empty))
                ErrorText = null;
        }
    }

    public string Repeat
    {
        get => m_repeat;
        set
        {
            if (SetProperty(ref m_repeat, value ?? string.Empty))
                ErrorText = null;
        }
    }

    public MasterPasswordFormState State
    {
        get => m_state;
        set
        {
            if (value is not null && SetProperty(ref m_state, value))
                OnPropertyChanged(nameof(CanSave));
        }
    }

    public bool IsBusy
    {
        get => m_isBusy;
        private set
        {
            if (SetProperty(ref m_isBusy, value))
                OnPropertiesChanged(nameof(AreFieldsEnabled), nameof(CanSave));
        }
    }

    public bool AreFieldsEnabled => !m_isBusy;
    public bool CanSave => !m_isBusy && m_state.CanSave;
    public string? ErrorText
    {
        get => m_errorText;
        private set
        {
            if (SetProperty(ref m_errorText, value))
                OnPropertyChanged(nameof(IsErrorVisible));
        }
    }

    public bool IsErrorVisible => !string.IsNullOrEmpty(m_errorText);

    public async Task SaveAsync(Microsoft.Maui.Controls.Page page)
    {
        if (!CanSave)
            return;
        // When the user declines the weak-password warning, PasswordChangeRequested is raised and
        // IsBusy is never set.
        if (!await NewPasswordWarningService.ConfirmAsync(m_state.Evaluation,
            NewPasswordContext.MasterPassword))
        {
            TrackFunnel("master_password_rejected", "weak_warning_declined");
            PasswordChangeRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        ErrorText = null;
        // IsBusy is cleared in finally, even when creation or navigation throws.
        IsBusy = true;
        try
        {
            // On failure TryCreateAsync has already set ErrorText.
            if (!await TryCreateAsync())
                return;
            TrackFunnel("master_password_created");
            await m_context.Navigator.CompleteMasterPasswordAsync(page);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<bool> TryCreateAsync()
    {
        try
        {
            // The legacy path is synchronous and fails only by throwing.
            if (!m_isVaultV2Creation)
            {
                m_context.Vault.SaveLegacyMasterPassword(m_password);
                return true;
            }

            CreateVaultResult result = await m_context.Vault.CreateVaultAsync(m_password);
            // Created clears the error; AlreadyExists gets the generic failure text but its own
            // analytics reason.
            ErrorText = ErrorFor(result);
            if (result != CreateVaultResult.Created)
            {
                string reason = result switch
                {
                    CreateVaultResult.InsufficientMemory => "insufficient_memory",
                    CreateVaultResult.AlreadyExists => "already_exists",
                    CreateVaultResult.WriteFailed => "write_failed",
                    _ => "failed"
                };
                TrackFunnel("master_password_rejected", reason);
            }
            return result == CreateVaultResult.Created;
        }
        catch (Exception)
        {
            ErrorText = AppResource.MasterCreateFailed;
            TrackFunnel("master_password_rejected", "exception");
            return false;
        }
    }

    public void OnShown()
    {
        // The shown event is sent at most once per instance.
        if (m_isShownTracked)
            return;
        m_isShownTracked = true;
        TrackFunnel("master_password_shown");
    }

    private void TrackFunnel(string eventName, string? reason = null)
    {
        if (m_context.IsSandbox)
            return;
        // A "reason" property is attached only when a reason is given.
        AnalyticsFunnel.Step(eventName, reason is null ? null : new()
        {
            ["reason"] = reason
        });
    }

    private static string? ErrorFor(CreateVaultResult result) => result switch
    {
        CreateVaultResult.Created => null,
        CreateVaultResult.InsufficientMemory => AuthPlatformText.InsufficientMemory(),
        CreateVaultResult.WriteFailed => AuthPlatformText.WriteFailed(),
        _ => AppResource.MasterCreateFailed
    };
}
