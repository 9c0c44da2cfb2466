/*
 * Sets up the TOTP form view in code. The constructor fills the digit and algorithm pickers,
 * preselects 6 digits and the first algorithm, and then wires every control to the view model
 * through ApplyBindings. Issuer, account and secret entries bind two-way, so user edits flow back
 * to the view model. The other labels, the secret mask toggle, the key-check icon and the
 * duplicate warning follow view-model properties. Paths starting with "Form." read error texts
 * from a Form object on the current BindingContext.
 */
using CommunityToolkit.Maui.Converters;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.Views.Forms;

public partial class TotpFormView : ContentView, IRecordFormView
{
    private static readonly string[] AlgorithmNames = ["SHA-1", "SHA-256", "SHA-512"];
    private static readonly int[] DigitsOptions = [6, 7, 8];

    public TotpFormView()
    {
        InitializeComponent();

        Params.ItemsSource = DigitsOptions;
        // Array.IndexOf finds 6 at index 0 here. If 6 were dropped from DigitsOptions it would
        // return -1, leaving the picker with no selection.
        Params.SelectedIndex = Array.IndexOf(DigitsOptions, 6);

        Algorithm.ItemsSource = AlgorithmNames;
        Algorithm.SelectedIndex = 0;

        // Bindings are set after InitializeComponent, because the named controls only exist once
        // it has run.
        ApplyBindings();
    }

    private void ApplyBindings()
    {
        // This single converter instance is shared by every visibility binding below, so each
        // error label shows only while its text is non-null and non-empty.
        var notEmpty = new IsStringNotNullOrEmptyConverter();

        IssuerError.SetBinding(VisualElement.IsVisibleProperty, "Form.IssuerError", converter: notEmpty);

        Issuer.SetBinding(Entry.TextProperty, nameof(TotpFormViewModel.Issuer), BindingMode.TwoWay);

        Account.SetBinding(Entry.TextProperty, nameof(TotpFormViewModel.Account), BindingMode.TwoWay);

        SecretError.SetBinding(VisualElement.IsVisibleProperty, "Form.SecretError", converter: notEmpty);

        SecretInput.SetBinding(Entry.TextProperty, nameof(TotpFormViewModel.SecretInput), BindingMode.TwoWay);

        SecretInput.SetBinding(Entry.IsPasswordProperty, nameof(TotpFormViewModel.IsSecretMasked));
        BtnToggleSecret.SetBinding(Button.TextProperty, nameof(TotpFormViewModel.SecretToggleText));

        KeyCheckPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(TotpFormViewModel.IsKeyCheckVisible));
        // These two triggers set the icon's source: true IsKeyValid shows the ok image, and true
        // IsKeyInvalid shows the error image. When both are false, the icon keeps whatever source
        // it already had.
        KeyCheckIcon.Triggers.Add(new DataTrigger(typeof(Image))
        {
            Binding = new Binding(nameof(TotpFormViewModel.IsKeyValid)),
            Value = true,
            Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("sync_ok.png") } }
        });
        KeyCheckIcon.Triggers.Add(new DataTrigger(typeof(Image))
        {
            Binding = new Binding(nameof(TotpFormViewModel.IsKeyInvalid)),
            Value = true,
            Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("sync_err.png") } }
        });
        KeyCheckText.SetBinding(Label.TextProperty, nameof(TotpFormViewModel.KeyCheckMessage));
        KeyCheckCodeSuffix.SetBinding(Label.TextProperty, nameof(TotpFormViewModel.KeyCheckCodeSuffix));

        DuplicateWarning.SetBinding(Label.TextProperty, nameof(TotpFormViewModel.DuplicateWarning));
        DuplicateWarning.SetBinding(VisualElement.IsVisibleProperty, nameof(TotpFormViewModel.HasDuplicateWarning));

        // Text and visibility both read Form.SaveError, so clearing the message also hides the
        // label.
        SaveError.SetBinding(Label.TextProperty, "Form.SaveError");
        SaveError.SetBinding(VisualElement.IsVisibleProperty, "Form.SaveError", converter: notEmpty);
    }
}
