/*
 * Asks the user to prove their identity again by password, an emailed code or VK ID, and hands
 * back the server's reauth token. The constructor picks which method buttons appear. Password and
 * code swap the method panel for an input panel, while VK ID starts its external sign-in at once.
 * Each confirm path calls ReauthAsync with the method name and one credential, stores the token in
 * ResultReauthToken and closes; on failure the popup stays open and shows a message. Callers read
 * ResultReauthToken after the popup closes.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;

namespace jalsaTix.Views.Popups
{
    public partial class ReauthPopup : Popup
    {
        /// <summary>
        /// The comparer ignores case, so a server value such as "Password" still matches
        /// "password".
        /// </summary>
        private readonly HashSet<string> _allowedMethods;

        /// <summary>
        /// Set only after a successful reauth; it stays null when the user cancels, so null means
        /// no token was obtained.
        /// </summary>
        public string ResultReauthToken { get; private set; }

        /// <summary>
        /// A null or empty list falls back to all three methods. For example, ["EMAIL_CODE"] shows
        /// only the code button, and names other than the three known ones show no button at all.
        /// </summary>
        public ReauthPopup(IReadOnlyList<string> allowedMethods = null)
        {
            InitializeComponent();

            if (allowedMethods == null || allowedMethods.Count == 0)
            {
                _allowedMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "password", "email_code", "vkid" };
            }
            else
            {
                _allowedMethods = new HashSet<string>(allowedMethods, StringComparer.OrdinalIgnoreCase);
            }

            // Видимость кнопок выбора — по allowed_methods.
            BtnSelectPassword.IsVisible = _allowedMethods.Contains("password");
            BtnSelectCode.IsVisible = _allowedMethods.Contains("email_code");
            BtnSelectVkid.IsVisible = _allowedMethods.Contains("vkid");
        }

        private void OnSelectPasswordClicked(System.Object sender, System.EventArgs e)
        {
            ClearError();
            // Cancel is hidden while an input panel is open; OnBackToMethodsClicked brings the
            // method list and the cancel button back.
            LayoutMethodButtons.IsVisible = false;
            LayoutPassword.IsVisible = true;
            BtnCancelAll.IsVisible = false;
            EntryPassword.Focus();
        }

        private void OnSelectCodeClicked(System.Object sender, System.EventArgs e)
        {
            ClearError();
            LayoutMethodButtons.IsVisible = false;
            LayoutCode.IsVisible = true;
            BtnCancelAll.IsVisible = false;
        }

        /// <summary>
        /// VK ID has no input panel: the click runs the external authorization right away and sends
        /// its access token as the fourth argument.
        /// </summary>
        private async void OnSelectVkidClicked(System.Object sender, System.EventArgs e)
        {
            ClearError();
            SetBusy(true);
            try
            {
                // CancellationToken.None means this popup cannot abort the external flow once it
                // starts.
                OAuthTokenResponse vkidTokens = await VkidLinkAuthorization.AuthorizeAsync(System.Threading.CancellationToken.None);
                // With no token, the server is never called.
                if (vkidTokens == null || string.IsNullOrEmpty(vkidTokens.AccessToken))
                {
                    ShowError(AccountErrorMessages.GetErrorMessage("vkid_token_invalid"));
                    return;
                }
                ApiResult<ReauthResponseDto> result = await TalvetecSession.ApiClient.ReauthAsync("vkid", null, null, vkidTokens.AccessToken);
                if (result.IsSuccess && result.Value != null)
                {
                    ResultReauthToken = result.Value.ReauthToken;
                    await CloseAsync();
                }
                else if (result.Error != null && result.Error.Code == "reauth_vkid_mismatch")
                {
                    ShowError(AppResource.ReauthVkidMismatch);
                }
                else
                {
                    ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions show their raw message, and finally always re-enables the controls.
                ShowError(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void OnConfirmPasswordClicked(System.Object sender, System.EventArgs e)
        {
            string pwd = EntryPassword.Text ?? string.Empty;
            // A blank or whitespace-only password is rejected here without a request, but a
            // non-blank one is sent untrimmed.
            if (string.IsNullOrWhiteSpace(pwd))
            {
                ShowError(AppResource.ChangePasswordCurrent);
                return;
            }
            ClearError();
            SetBusy(true);
            try
            {
                ApiResult<ReauthResponseDto> result = await TalvetecSession.ApiClient.ReauthAsync("password", pwd, null, null);
                if (result.IsSuccess && result.Value != null)
                {
                    ResultReauthToken = result.Value.ReauthToken;
                    await CloseAsync();
                }
                else if (result.Error?.Code == "invalid_credentials" || result.Error?.Code == "invalid_password")
                {
                    ShowError(AppResource.ChangePasswordInvalidCurrent);
                }
                else
                {
                    ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
                }
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The code path has two steps: request the email first, and only on success hide the send
        /// button and show the entry and confirm button. Going back does not undo these changes, so
        /// reopening the code panel shows the entry again.
        /// </summary>
        private async void OnSendCodeClicked(System.Object sender, System.EventArgs e)
        {
            ClearError();
            SetBusy(true);
            try
            {
                ApiResult<VerificationCodeSentDto> result = await TalvetecSession.ApiClient.SendReauthCodeAsync();
                if (!result.IsSuccess)
                {
                    ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
                    return;
                }
                BtnSendCode.IsVisible = false;
                EntryCode.IsVisible = true;
                BtnConfirmCode.IsVisible = true;
                EntryCode.Focus();
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void OnConfirmCodeClicked(System.Object sender, System.EventArgs e)
        {
            string code;
            // TryNormalize both checks the text and produces the value that is sent, so badly
            // formatted input never reaches the server.
            if (!VerificationCodeInput.TryNormalize(EntryCode.Text ?? string.Empty, out code))
            {
                ShowError(AccountErrorMessages.GetErrorMessage("invalid_code_format"));
                return;
            }
            ClearError();
            SetBusy(true);
            try
            {
                // The normalized code goes in the third argument; the password and VK token slots
                // stay null.
                ApiResult<ReauthResponseDto> result = await TalvetecSession.ApiClient.ReauthAsync("email_code", null, code, null);
                if (result.IsSuccess && result.Value != null)
                {
                    ResultReauthToken = result.Value.ReauthToken;
                    await CloseAsync();
                }
                else
                {
                    ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
                }
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void OnBackToMethodsClicked(System.Object sender, System.EventArgs e)
        {
            ClearError();
            LayoutPassword.IsVisible = false;
            LayoutCode.IsVisible = false;
            LayoutMethodButtons.IsVisible = true;
            BtnCancelAll.IsVisible = true;
        }

        private async void OnCancelAllClicked(System.Object sender, System.EventArgs e)
        {
            // Cleared explicitly so the caller sees no token after a cancel.
            ResultReauthToken = null;
            await CloseAsync();
        }

        private void ShowError(string message)
        {
            // A null or empty message hides the label instead of showing a blank one.
            LabelError.Text = message ?? string.Empty;
            LabelError.IsVisible = !string.IsNullOrEmpty(message);
        }

        private void ClearError()
        {
            LabelError.Text = string.Empty;
            LabelError.IsVisible = false;
        }

        /// <summary>
        /// Every async handler calls this with true before awaiting and with false in finally. All
        /// seven buttons are disabled together, so a second tap cannot start an overlapping
        /// request.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            ActivityIndicatorBusy.IsRunning = isBusy;
            ActivityIndicatorBusy.IsVisible = isBusy;
            BtnSelectPassword.IsEnabled = !isBusy;
            BtnSelectCode.IsEnabled = !isBusy;
            BtnSelectVkid.IsEnabled = !isBusy;
            BtnConfirmPassword.IsEnabled = !isBusy;
            BtnSendCode.IsEnabled = !isBusy;
            BtnConfirmCode.IsEnabled = !isBusy;
            BtnCancelAll.IsEnabled = !isBusy;
        }
    }
}
