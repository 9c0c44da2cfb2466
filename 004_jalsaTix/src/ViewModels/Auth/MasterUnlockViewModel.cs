/*
 * Backs the master password unlock screen. The unlock reason, either given or derived from the
 * root flow and PIN lockout, selects the notice text and whether back is offered. SubmitAsync
 * checks the password against legacy storage or unlocks the v2 vault, then moves on to PIN setup
 * through the navigator. A rejected password sets ErrorText and raises PasswordRejected. The
 * navigation helpers do nothing while busy.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Views;

namespace jalsaTix.ViewModels.Auth;

public sealed class MasterUnlockViewModel : AuthViewModelBase
{
    private readonly AuthFlowContext m_context;
    private readonly ShowedPage m_showedPage;
    private readonly bool m_returnToQuickAccess;
    /// <summary>
    /// When set, this overrides the derived reason on every RefreshReason.
    /// </summary>
    private readonly MasterUnlockReason? m_requestedReason;
    private MasterUnlockReason m_reason;
    private string? m_errorText;
    private bool m_isBusy;
    private string m_password = string.Empty;

    public MasterUnlockViewModel(AuthFlowContext context, bool isRootFlow,
        ShowedPage showedPage, bool returnToQuickAccess, MasterUnlockReason? reason)
    {
        m_context = context;
        IsRootFlow = isRootFlow;
        m_showedPage = showedPage;
        m_returnToQuickAccess = returnToQuickAccess;
        m_requestedReason = reason;
        RefreshReason();
    }

    public event EventHandler? PasswordRejected;
    public bool IsRootFlow { get; }
    public bool IsPasswordAccepted { get; private set; }
    public MasterUnlockReason Reason => m_reason;
    /// <summary>
    /// Back appears only outside the root flow, for a voluntary unlock.
    /// </summary>
    public bool IsBackVisible => !IsRootFlow && m_reason == MasterUnlockReason.Voluntary;
    public bool IsCancelVisible => IsRootFlow && m_returnToQuickAccess;
    public string? NoticeText => m_reason switch
    {
        MasterUnlockReason.PinLockedOut => AppResource.VaultPinAttemptsExhausted,
        MasterUnlockReason.DeviceKeyUnavailable => AuthPlatformText.DeviceKeyUnavailable(),
        _ => null
    };

    public bool IsNoticeVisible => NoticeText is not null;
    public string Password
    {
        get => m_password;
        set
        {
            if (SetProperty(ref m_password, value ?? string.Empty))
            {
                ErrorText = null;
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool IsBusy
    {
        get => m_isBusy;
        private set
        {
            if (SetProperty(ref m_isBusy, value))
                OnPropertiesChanged(nameof(AreFieldsEnabled), nameof(CanSubmit), nameof(CanLeave));
        }
    }

    public bool AreFieldsEnabled => !m_isBusy;
    public bool CanLeave => !m_isBusy;
    public bool CanSubmit => !m_isBusy && m_password.Length > 0;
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

    /// <summary>
    /// Without a requested reason: root flow with PIN locked out gives PinLockedOut, root flow
    /// otherwise gives DeviceKeyUnavailable, and a non-root flow gives Voluntary. It can be called
    /// again to re-read the lockout state.
    /// </summary>
    public void RefreshReason()
    {
        m_reason = m_requestedReason ?? (IsRootFlow
            ? m_context.Vault.IsPinLockedOut()
                ? MasterUnlockReason.PinLockedOut
                : MasterUnlockReason.DeviceKeyUnavailable
            : MasterUnlockReason.Voluntary);
        // IsCancelVisible is not raised because it does not depend on the reason.
        OnPropertiesChanged(nameof(Reason), nameof(IsBackVisible), nameof(NoticeText),
            nameof(IsNoticeVisible));
    }

    public async Task SubmitAsync(Microsoft.Maui.Controls.Page page)
    {
        if (!CanSubmit)
            return;
        // IsBusy is cleared in finally, including when verification or navigation throws.
        IsBusy = true;
        ErrorText = null;
        try
        {
            string? error = await VerifyAsync();
            if (error is not null)
            {
                ErrorText = error;
                PasswordRejected?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Set before navigating, so it stays true even if the PIN setup navigation fails.
            IsPasswordAccepted = true;
            await m_context.Navigator.ShowPinSetupAfterMasterPasswordAsync(page,
                IsRootFlow, m_showedPage);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Pops the modal stack without animation; it does nothing when back is hidden or the model is
    /// busy.
    /// </summary>
    public Task GoBackAsync(Microsoft.Maui.Controls.Page page) => !IsBackVisible || !CanLeave
        ? Task.CompletedTask
        : page.Navigation.PopModalAsync(animated: false);

    public Task ShowVaultResetAsync(Microsoft.Maui.Controls.Page page) => CanLeave
        ? m_context.Navigator.ShowVaultResetAsync(page)
        : Task.CompletedTask;

    public Task CancelQuickAccessAsync() => IsCancelVisible && CanLeave
        ? m_context.Navigator.ReturnToQuickAccessAsync()
        : Task.CompletedTask;

    private async Task<string?> VerifyAsync()
    {
        // Legacy check is synchronous; a mismatch yields the incorrect-password text.
        if (!m_context.Vault.IsVaultV2())
        {
            return m_context.Vault.CheckLegacyMasterPassword(m_password)
                ? null : AppResource.ForgotPINIncorrectText;
        }
        PasswordUnlockResult result = await m_context.Vault.UnlockWithPasswordAsync(m_password);
        // Failed and HeaderInvalid map to the unreadable-vault text, and any other non-success
        // result to the incorrect-password text.
        return result switch
        {
            PasswordUnlockResult.Success => null,
            PasswordUnlockResult.InsufficientMemory => AuthPlatformText.InsufficientMemory(),
            PasswordUnlockResult.Failed or PasswordUnlockResult.HeaderInvalid =>
                AuthPlatformText.VaultUnreadable(),
            _ => AppResource.ForgotPINIncorrectText
        };
    }
}
