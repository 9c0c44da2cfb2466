/*
 * Shows a password or PIN prompt, optionally checks the input with an async callback, and closes
 * with the accepted text in Result. The OK button and the entry's Completed event both go through
 * TrySubmitAsync, and Cancel closes with Result set to null. While the callback runs, both buttons
 * are disabled and a busy indicator is shown.
 */
using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Popups;

public partial class PopupPasswordPrompt : Popup
{
    /// <summary>
    /// Resolves to null to accept the input, or to a message that is shown as the error.
    /// </summary>
    private readonly Func<string, Task<string>> _validateAsync;
    private readonly PasswordPromptKind _kind;
    public string Result
    {
        get;
        private set;
    } = null;

    public PopupPasswordPrompt(
        string title,
        string message,
        Func<string, Task<string>> validateAsync = null,
        string errorMessage = null,
        PasswordPromptKind kind = PasswordPromptKind.MasterPassword)
    {
        InitializeComponent();
        LabelTitle.Text = title;
        LabelMessage.Text = message;
        _validateAsync = validateAsync;
        _kind = kind;
        if (kind == PasswordPromptKind.Pin)
        {
            EntryPassword.Keyboard = Keyboard.Numeric;
            // Capping at MAX_LEN_PIN, together with the length check in TrySubmitAsync, means only
            // a PIN of exactly that length is submitted.
            EntryPassword.MaxLength = PinLockerPage.MAX_LEN_PIN;
            EntryPassword.Placeholder = string.Empty;
        }
        ShowError(errorMessage);
    }

    private async void OnOkClicked(object sender, EventArgs e)
    {
        await TrySubmitAsync();
    }

    private async void OnEntryCompleted(object sender, EventArgs e)
    {
        await TrySubmitAsync();
    }

    private async Task TrySubmitAsync()
    {
        string password = EntryPassword.Text ?? string.Empty;
        // Empty input, or a PIN shorter than MAX_LEN_PIN, is ignored without showing any error.
        if (string.IsNullOrEmpty(password) ||
            (_kind == PasswordPromptKind.Pin && password.Length < PinLockerPage.MAX_LEN_PIN))
            return;
        if (_validateAsync == null)
        {
            Result = password;
            await CloseAsync();
            return;
        }
        ShowError(null);
        SetBusy(true);
        string error;
        try
        {
            error = await _validateAsync(password);
        }
        finally
        {
            SetBusy(false);
        }
        if (error == null)
        {
            Result = password;
            await CloseAsync();
            return;
        }
        ShowError(error);
        // After a rejection the entry is cleared so the user can type again.
        EntryPassword.Text = string.Empty;
    }

    private void ShowError(string error)
    {
        LabelError.Text = error ?? string.Empty;
        LabelError.IsVisible = !string.IsNullOrEmpty(error);
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        // A null Result tells the caller the prompt was cancelled.
        Result = null;
        await CloseAsync();
    }

    private void SetBusy(bool isBusy)
    {
        ActivityIndicatorBusy.IsRunning = isBusy;
        ActivityIndicatorBusy.IsVisible = isBusy;
        BtnOk.IsEnabled = !isBusy;
        BtnCancel.IsEnabled = !isBusy;
    }
}
