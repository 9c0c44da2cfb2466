/*
 * Hosts five record-type sub-forms (password, credit card, document, discount card, TOTP) and
 * shows only the one matching the type given to Bind, casting the view model to that form's own
 * type before binding it and fading the card in. The record type stored by Bind drives ActiveForm,
 * which routes metrics, focus and focused-key queries to the visible form; before Bind these calls
 * do nothing. SetPresentation and ConfigureForCompactPage restyle the outer border, and the
 * buttons pass save or close requests, tagged with a FormTrigger, to
 * InlineFormCoordinator.Current.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.Views.Forms
{
  public partial class InlineRecordFormCard : ContentView
  {
    private IFormViewModel _viewModel;
    /// <summary>
    /// Stays null until Bind runs, so ActiveForm yields null and the forwarding methods skip the
    /// form.
    /// </summary>
    private RecordType? _recordType;
    private const double OverlayContentMaxWidth = 560;

    public InlineRecordFormCard()
    {
      InitializeComponent();
      AutomationNameHelper.SetName(BackButton, AppResource.NavigateBack);
    }

    public void SetPresentation(FormCardPresentation presentation)
    {
      // Every value other than Card gets the flat, borderless look; only SidePanelOverlay also
      // swaps the buttons and caps the width.
      var isPage = presentation != FormCardPresentation.Card;
      var isOverlay = presentation == FormCardPresentation.SidePanelOverlay;

      if (isPage)
      {
        CardRoot.Style = null;
        CardRoot.Stroke = Colors.Transparent;
        CardRoot.StrokeThickness = 0;
        CardRoot.BackgroundColor = Colors.Transparent;
        CardRoot.Padding = new Thickness(0, 24, 0, 0);
      }
      else if (Application.Current?.Resources.TryGetValue("FormCardStyle", out object style) == true)
      {
        // ClearValue drops the local values the flat branch may have set, so the style's setters
        // take effect again; otherwise a leftover Transparent stroke would still win. If the
        // resource is missing, the border is left unchanged.
        CardRoot.Style = style as Style;
        CardRoot.ClearValue(Border.StrokeProperty);
        CardRoot.ClearValue(Border.StrokeThicknessProperty);
        CardRoot.ClearValue(VisualElement.BackgroundColorProperty);
        CardRoot.ClearValue(Border.PaddingProperty);
      }

      BackButton.IsVisible = isOverlay;
      CloseButton.IsVisible = !isOverlay;
      HorizontalOptions = isOverlay ? LayoutOptions.Center : LayoutOptions.Fill;
      // PositiveInfinity removes the cap, so outside the overlay the card fills its container.
      MaximumWidthRequest = isOverlay ? OverlayContentMaxWidth : double.PositiveInfinity;
    }

    public Page Host
    {
      get { return PasswordForm.Host; }
      set
      {
        // The getter reads only PasswordForm, which matches the others only because this setter
        // writes the same page to all five.
        PasswordForm.Host = value;
        CreditCardForm.Host = value;
        DocumentForm.Host = value;
        DiscountCardForm.Host = value;
        TotpForm.Host = value;
      }
    }

    internal TotpFormView TotpFormPart => TotpForm;

    public IFormViewModel FormViewModel => _viewModel;

    public void Bind(RecordType recordType, IFormViewModel viewModel)
    {
      _recordType = recordType;
      _viewModel = viewModel;
      BindingContext = viewModel;

      PasswordForm.IsVisible = recordType == RecordType.Password;
      CreditCardForm.IsVisible = recordType == RecordType.CreditCard;
      DocumentForm.IsVisible = recordType == RecordType.Document;
      DiscountCardForm.IsVisible = recordType == RecordType.DiscountCard;
      TotpForm.IsVisible = recordType == RecordType.Totp;

      switch (recordType)
      {
        case RecordType.Password:
          // The cast throws InvalidCastException if the view model does not match the record type.
          PasswordForm.Bind((ItemDetailViewModel)viewModel);
          break;
        case RecordType.CreditCard:
          CreditCardForm.Bind((CreditCardDetailViewModel)viewModel);
          break;
        case RecordType.Document:
          DocumentForm.Bind((DocumentDetailViewModel)viewModel);
          break;
        case RecordType.DiscountCard:
          DiscountCardForm.Bind((DiscountCardDetailViewModel)viewModel);
          break;
        case RecordType.Totp:
          TotpForm.Bind((TotpFormViewModel)viewModel);
          break;
      }

      // Runs on every Bind, so rebinding replays the fade.
      PlayRevealAnimation();
    }

    private void PlayRevealAnimation()
    {
      uint duration = MotionPreferences.AnimationDuration(200);
      // A zero duration means no animation: opacity is set straight to 1. The fade below is not
      // awaited, so Bind returns while it runs.
      if (duration == 0)
      {
        Opacity = 1.0;
        return;
      }

      Opacity = 0;
      this.FadeToAsync(1.0, duration, Easing.CubicOut);
    }

    internal void ConfigureForCompactPage()
    {
      HeaderRow.IsVisible = false;
      FooterRow.IsVisible = false;
      TotpForm.HideMethods();
      CardRoot.Style = null;
      CardRoot.Stroke = Colors.Transparent;
      CardRoot.StrokeThickness = 0;
      CardRoot.BackgroundColor = Colors.Transparent;
      // Zero padding here, unlike the 24-unit top padding of page presentation.
      CardRoot.Padding = new Thickness(0);
    }

    private IRecordFormView ActiveForm => _recordType switch
    {
      RecordType.Password => PasswordForm,
      RecordType.CreditCard => CreditCardForm,
      RecordType.Document => DocumentForm,
      RecordType.DiscountCard => DiscountCardForm,
      RecordType.Totp => TotpForm,
      _ => null,
    };

    public void ApplyMetrics(FormMetrics metrics)
    {
      ActiveForm?.ApplyMetrics(metrics);
      KeyboardHintLabel.IsVisible = metrics.ShowKeyboardHint;
      SaveButton.HeightRequest = metrics.ActionButtonHeight;
      // Both action buttons share one height so the footer row stays even.
      CancelButton.HeightRequest = metrics.ActionButtonHeight;
    }

    public void FocusFirstField()
    {
      ActiveForm?.FocusFirstField();
    }

    public string GetFocusedFieldKey()
    {
      return ActiveForm?.GetFocusedFieldKey();
    }

    public void FocusField(string key)
    {
      ActiveForm?.FocusField(key);
    }

    public void FlushPendingInput()
    {
      // Only the document form holds input that is not yet in the view model; for other types
      // there is nothing to flush.
      if (_recordType == RecordType.Document)
      {
        DocumentForm.SaveDatesToViewModel();
      }
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
      await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CancelButton);
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
      await InlineFormCoordinator.Current.RequestSaveAsync();
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
      await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.Back);
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
      await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CloseButton);
    }

    private void OnCloseButtonLoaded(object sender, EventArgs e)
    {
      // The platform handler exists only once the button has loaded, so the native name is set
      // here rather than in the constructor.
      if (sender is Button button)
      {
        SetNativeAutomationName(button, AppResource.FormCloseWithoutSaving);
      }
    }

    private static void SetNativeAutomationName(Button button, string name)
    {
      // On platforms whose native control is not a WinUI Button, nothing is set.
      if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button nativeButton)
      {
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(nativeButton, name);
      }
    }
  }
}
