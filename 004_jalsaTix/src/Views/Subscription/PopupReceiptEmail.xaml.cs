/*
 * Asks the user for a receipt email address in a popup. Continue is enabled only while the typed
 * text passes EmailAddressRules, and the error label shows until the next edit. Continue stores
 * the trimmed address and closes, while Cancel clears Email and sets WasCancelled. Callers read
 * both properties after the popup closes.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;

namespace jalsaTix.Views.Subscription;

public partial class PopupReceiptEmail : CommunityToolkit.Maui.Views.Popup
{
   /// <summary>
   /// Stays false if the popup closes without either button.
   /// </summary>
   public bool WasCancelled { get; private set; }
   public string Email { get; private set; } = string.Empty;

   public PopupReceiptEmail(string? initialEmail = null, bool showError = false)
   {
      InitializeComponent();
      EntryReceiptEmail.Text = initialEmail ?? string.Empty;
      LabelReceiptEmailError.IsVisible = showError;
      BtnContinue.IsEnabled = IsValidEmail(EntryReceiptEmail.Text);
   }

   private void OnEmailTextChanged(object? sender, TextChangedEventArgs e)
   {
      BtnContinue.IsEnabled = IsValidEmail(e.NewTextValue);
      // Any edit hides the error shown at construction or by a failed Continue.
      LabelReceiptEmailError.IsVisible = false;
   }

   private async void OnContinueClicked(object? sender, EventArgs e)
   {
      // The text is trimmed and checked again before it is stored.
      string email = EntryReceiptEmail.Text?.Trim() ?? string.Empty;

      if (!IsValidEmail(email))
      {
         LabelReceiptEmailError.IsVisible = true;
         return;
      }

      Email = email;
      WasCancelled = false;
      await CloseAsync();
   }

   private async void OnCancelClicked(object? sender, EventArgs e)
   {
      Email = string.Empty;
      WasCancelled = true;
      await CloseAsync();
   }

   private static bool IsValidEmail(string email)
   {
      return EmailAddressRules.IsAcceptable(email);
   }
}
