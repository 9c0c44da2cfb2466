/*
 * Offers to link the account behind a masked email, using the stored offer id and VK access token
 * on every server call. From a choices panel the user can enter the account password, request an
 * emailed code, or dismiss the offer, and Back returns to the choices. Each handler sets Result
 * right before CloseAsync, so the caller reads it once the popup has closed. All handlers share
 * SetBusy to lock the buttons during calls and one error label via ShowError and ClearError.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services.EmailAuth;

namespace jalsaTix.Views.Popups;

/// <summary>
/// Предложение связать аккаунт с VK (верификация по vkAccessToken).
/// </summary>
public partial class LinkOfferPopup : Popup
{
    private readonly Guid _offerId;
    private readonly string _maskedEmail;
    private readonly string _vkAccessToken;

    /// <summary>
    /// Set only just before CloseAsync, to Dismissed, Linked or RequireMerge; if the popup closes
    /// any other way it keeps its default value.
    /// </summary>
    public LinkOfferPopupResult Result { get; private set; }

    public LinkOfferPopup(Guid offerId, string maskedEmail, string vkAccessToken)
    {
        InitializeComponent();
        _offerId = offerId;
        _maskedEmail = maskedEmail;
        _vkAccessToken = vkAccessToken;
        // The masked email is filled into the resource template, so the message names the address
        // the offer refers to.
        LabelMessage.Text = string.Format(AppResource.LinkOfferMessage, _maskedEmail);
    }

    /// <summary>
    /// Only swaps panels; nothing is sent to the server until the password is submitted.
    /// </summary>
    private void OnChoosePasswordClicked(object sender, EventArgs e)
    {
        ClearError();
        LayoutChoices.IsVisible = false;
        LayoutPassword.IsVisible = true;
        EntryPassword.Focus();
    }

    /// <summary>
    /// Being async void, this handler catches every exception itself so none escapes the UI event;
    /// on a failed send the choices panel stays visible with the error.
    /// </summary>
    private async void OnChooseCodeClicked(object sender, EventArgs e)
    {
        ClearError();
        SetBusy(true);
        try
        {
            var api = TalvetecSession.ApiClient;
            var result = await api.SendLinkOfferCodeAsync(_offerId, _vkAccessToken);
            if (!result.IsSuccess)
            {
                ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
                return;
            }
            // The code panel is shown only after the server has confirmed that the code was sent.
            LabelCodeSentInfo.Text = string.Format(AppResource.EmailCodeSentMessage, _maskedEmail);
            LayoutChoices.IsVisible = false;
            LayoutCode.IsVisible = true;
            EntryCode.Focus();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnNotNowClicked(object sender, EventArgs e)
    {
        ClearError();
        SetBusy(true);
        try
        {
            try
            {
                var api = TalvetecSession.ApiClient;
                // Any failure here is swallowed, so a network or server error never keeps the user
                // in the popup.
                await api.DismissLinkOfferAsync(_offerId, _vkAccessToken);
            }
            catch
            {
                // Игнорируем ошибки dismiss; попап всё равно закрываем.
            }
        }
        finally
        {
            SetBusy(false);
            // Because this runs in finally, the result is Dismissed whether or not the dismiss
            // call succeeded.
            Result = LinkOfferPopupResult.Dismissed();
            await CloseAsync();
        }
    }

    private async void OnSubmitPasswordClicked(object sender, EventArgs e)
    {
        var accountPassword = EntryPassword.Text ?? string.Empty;
        // Empty or whitespace-only input is rejected locally without a server call.
        if (string.IsNullOrWhiteSpace(accountPassword))
        {
            ShowError(AppResource.ChangePasswordCurrent);
            return;
        }
        ClearError();
        SetBusy(true);
        try
        {
            var api = TalvetecSession.ApiClient;
            var result = await api.VerifyLinkOfferPasswordAsync(_offerId, accountPassword, _vkAccessToken);
            if (result.IsSuccess && result.Value != null)
            {
                // The exact, case-sensitive string "merge_required" starts the merge flow; any
                // other successful result counts as linked.
                if (result.Value.Result == "merge_required")
                {
                    // Falls back to the offer id when the response has no merge block or no flow
                    // id.
                    var mergeId = result.Value.Merge?.MergeFlowId ?? _offerId;
                    Result = LinkOfferPopupResult.RequireMerge(mergeId);
                }
                else
                {
                    Result = LinkOfferPopupResult.Linked();
                }
                // The return skips the error display, but finally still runs SetBusy(false) after
                // the popup has closed.
                await CloseAsync();
                return;
            }
            ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnSubmitCodeClicked(object sender, EventArgs e)
    {
        // Only the normalized code is sent; input that fails normalization never reaches the
        // server.
        if (!VerificationCodeInput.TryNormalize(EntryCode.Text ?? string.Empty, out var normalized))
        {
            ShowError(AccountErrorMessages.GetErrorMessage("invalid_code_format"));
            return;
        }
        ClearError();
        SetBusy(true);
        try
        {
            var api = TalvetecSession.ApiClient;
            // The response is handled exactly as in the password path, including the merge id
            // fallback.
            var result = await api.VerifyLinkOfferCodeAsync(_offerId, normalized, _vkAccessToken);
            if (result.IsSuccess && result.Value != null)
            {
                if (result.Value.Result == "merge_required")
                {
                    var mergeId = result.Value.Merge?.MergeFlowId ?? _offerId;
                    Result = LinkOfferPopupResult.RequireMerge(mergeId);
                }
                else
                {
                    Result = LinkOfferPopupResult.Linked();
                }
                await CloseAsync();
                return;
            }
            ShowError(AccountErrorMessages.GetErrorMessage(result.Error));
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OnBackToChoicesClicked(object sender, EventArgs e)
    {
        ClearError();
        // Text typed into either panel is kept, so it is still there on return.
        LayoutPassword.IsVisible = false;
        LayoutCode.IsVisible = false;
        LayoutChoices.IsVisible = true;
    }

    private void ShowError(string? message)
    {
        LabelError.Text = message ?? string.Empty;
        // A null or empty message hides the label instead of showing a blank error.
        LabelError.IsVisible = !string.IsNullOrEmpty(message);
    }

    private void ClearError()
    {
        LabelError.Text = string.Empty;
        LabelError.IsVisible = false;
    }

    /// <summary>
    /// Used around every server call so the buttons cannot be pressed again while a request is
    /// pending.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        ActivityIndicatorBusy.IsRunning = isBusy;
        ActivityIndicatorBusy.IsVisible = isBusy;
        BtnChoosePassword.IsEnabled = !isBusy;
        BtnChooseCode.IsEnabled = !isBusy;
        BtnNotNow.IsEnabled = !isBusy;
        BtnSubmitPassword.IsEnabled = !isBusy;
        BtnSubmitCode.IsEnabled = !isBusy;
    }
}
