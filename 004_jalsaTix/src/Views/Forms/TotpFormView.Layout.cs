/*
 * Builds the TOTP form's whole visual tree in code: local tile styles, four hidden method tiles,
 * scan status, manual issuer/account/secret fields, collapsed advanced pickers, a key-check
 * banner, a duplicate warning and a save-error banner. Entries, banners and triggers bind by path
 * to the BindingContext, while tile buttons, paste/toggle, the advanced button and the pickers go
 * to handlers defined elsewhere in the class. Every control field holds null until
 * InitializeComponent assigns it, so that call must come first.
 */
using System;
using System.Collections.Generic;
using jalsaTix.Resources;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;

namespace jalsaTix.Views.Forms;

public partial class TotpFormView : ContentView, IRecordFormView
{
    private Grid MethodsGrid = null!;
    private Grid TileScreen = null!;
    private Button ButtonScreen = null!;
    private Grid TileImage = null!;
    private Label ImageHintLabel = null!;
    private Button ButtonImage = null!;
    private Grid TileCamera = null!;
    private Button ButtonCamera = null!;
    private Grid TileLink = null!;
    private Button ButtonLink = null!;
    private Label ScanStatusLabel = null!;
    private ActivityIndicator ScanBusyIndicator = null!;
    private Grid OrManualRow = null!;
    private FormFieldFrame IssuerField = null!;
    private Entry IssuerEntry = null!;
    private FormFieldFrame AccountField = null!;
    private Entry AccountEntry = null!;
    private FormFieldFrame SecretField = null!;
    private Entry SecretEntry = null!;
    private Button PasteSecretButton = null!;
    private Button ToggleSecretButton = null!;
    private Button AdvancedButton = null!;
    private Grid AdvancedBlock = null!;
    private FormFieldFrame AlgorithmField = null!;
    private Picker AlgorithmPicker = null!;
    private FormFieldFrame DigitsField = null!;
    private Picker DigitsPicker = null!;
    private FormFieldFrame PeriodField = null!;
    private Picker PeriodPicker = null!;
    private Border KeyCheckBorder = null!;
    private Label KeyCheckLabel = null!;
    private Label DuplicateLabel = null!;
    private Border SaveErrorBanner = null!;
    private Label SaveErrorLabel = null!;

    /// <summary>
    /// Resources is replaced at the start, so the three tile styles added here are the only local
    /// keys and every other lookup falls through to the application's resources.
    /// </summary>
    private void InitializeComponent()
    {
        Resources = new ResourceDictionary();

        var tileBorderStyle = new Style(typeof(Border));
        tileBorderStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("AuthFieldBackgroundColor") });
        tileBorderStyle.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = FindStaticResource("AuthFieldStrokeColor") });
        tileBorderStyle.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        tileBorderStyle.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(12) } });
        Resources.Add("MethodTileBorderStyle", tileBorderStyle);

        var tileTitleStyle = new Style(typeof(Label));
        tileTitleStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
        tileTitleStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        tileTitleStyle.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation });
        tileTitleStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = FindStaticResource("TextColor") });
        Resources.Add("MethodTileTitleStyle", tileTitleStyle);

        var tileHintStyle = new Style(typeof(Label)) { BasedOn = (Style)FindStaticResource("FormHintLabelStyle") };
        tileHintStyle.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation });
        tileHintStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0) });
        Resources.Add("MethodTileHintStyle", tileHintStyle);

        var root = new VerticalStackLayout { Spacing = 16 };

        // Method tiles
        MethodsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10,
            RowSpacing = 10
        };

        ButtonScreen = new Button();
        TileScreen = CreateMethodTile(tileBorderStyle, tileTitleStyle, tileHintStyle,
            AppResource.TotpMethodScreen, new Label { Text = AppResource.TotpMethodScreenHint },
            ButtonScreen, "Form.Method.Screen", OnMethodScreenClicked);
        MethodsGrid.Children.Add(TileScreen);

        ImageHintLabel = new Label();
        ButtonImage = new Button();
        TileImage = CreateMethodTile(tileBorderStyle, tileTitleStyle, tileHintStyle,
            AppResource.TotpMethodImage, ImageHintLabel,
            ButtonImage, "Form.Method.Image", OnMethodImageClicked);
        MethodsGrid.Children.Add(TileImage);

        ButtonCamera = new Button();
        TileCamera = CreateMethodTile(tileBorderStyle, tileTitleStyle, tileHintStyle,
            AppResource.TotpMethodCamera, new Label { Text = AppResource.TotpMethodCameraHint },
            ButtonCamera, "Form.Method.Camera", OnMethodCameraClicked);
        MethodsGrid.Children.Add(TileCamera);

        ButtonLink = new Button();
        TileLink = CreateMethodTile(tileBorderStyle, tileTitleStyle, tileHintStyle,
            AppResource.TotpMethodLink, new Label { Text = AppResource.TotpMethodLinkHint },
            ButtonLink, "Form.Method.Link", OnMethodLinkClicked);
        MethodsGrid.Children.Add(TileLink);

        root.Children.Add(MethodsGrid);

        // Scan status
        ScanStatusLabel = new Label
        {
            AutomationId = UiId("Form.ScanStatus"),
            Style = (Style)FindStaticResource("FormErrorLabelStyle"),
            IsVisible = false
        };
        root.Children.Add(ScanStatusLabel);

        ScanBusyIndicator = new ActivityIndicator
        {
            AutomationId = UiId("Form.ScanBusy"),
            IsVisible = false,
            IsRunning = false,
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = 24,
            HeightRequest = 24
        };
        SetThemedResource(ScanBusyIndicator, ActivityIndicator.ColorProperty, "AuthLinkColor");
        root.Children.Add(ScanBusyIndicator);

        // "or enter manually" separator
        OrManualRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12
        };

        var leftLine = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(leftLine, 0);
        SetThemedResource(leftLine, BoxView.ColorProperty, "OverlayWhite18");
        OrManualRow.Children.Add(leftLine);

        var orLabel = new Label
        {
            Text = AppResource.TotpOrManual,
            Style = (Style)FindStaticResource("FormHintLabelStyle"),
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0)
        };
        Grid.SetColumn(orLabel, 1);
        OrManualRow.Children.Add(orLabel);

        var rightLine = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(rightLine, 2);
        SetThemedResource(rightLine, BoxView.ColorProperty, "OverlayWhite18");
        OrManualRow.Children.Add(rightLine);

        root.Children.Add(OrManualRow);

        // Manual fields
        var fields = new VerticalStackLayout { Spacing = 14 };

        IssuerEntry = new Entry
        {
            AutomationId = UiId("Form.Service"),
            MaxLength = 100,
            Style = (Style)FindStaticResource("FormEntryStyle")
        };
        IssuerEntry.SetBinding(Entry.TextProperty, "Issuer");

        IssuerField = new FormFieldFrame();
        IssuerField.SetValue(FormFieldFrame.LabelProperty, AppResource.NewTOTPPageIssuer);
        IssuerField.SetValue(FormFieldFrame.IsRequiredProperty, true);
        IssuerField.SetValue(FormFieldFrame.IsLabelVisibleProperty, false);
        IssuerField.SetValue(FormFieldFrame.ErrorUiIdProperty, UiId("Form.ServiceError"));
        IssuerField.SetBinding(FormFieldFrame.ErrorTextProperty, "Form.IssuerError");
        IssuerField.SetValue(FormFieldFrame.FieldContentProperty, IssuerEntry);
        fields.Children.Add(IssuerField);

        AccountEntry = new Entry
        {
            AutomationId = UiId("Form.Account"),
            MaxLength = 256,
            Style = (Style)FindStaticResource("FormEntryStyle")
        };
        AccountEntry.SetBinding(Entry.TextProperty, "Account");

        AccountField = new FormFieldFrame();
        AccountField.SetValue(FormFieldFrame.LabelProperty, AppResource.NewTOTPPageAccount);
        AccountField.SetValue(FormFieldFrame.IsLabelVisibleProperty, false);
        AccountField.SetValue(FormFieldFrame.FieldContentProperty, AccountEntry);
        fields.Children.Add(AccountField);

        var secretRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 4
        };

        SecretEntry = new Entry
        {
            AutomationId = UiId("Form.Secret"),
            MaxLength = 256,
            Style = (Style)FindStaticResource("FormEntryStyle")
        };
        Grid.SetColumn(SecretEntry, 0);
        SecretEntry.SetBinding(Entry.TextProperty, "SecretInput");
        SecretEntry.SetBinding(Entry.IsPasswordProperty, "IsSecretMasked");
        secretRow.Children.Add(SecretEntry);

        PasteSecretButton = new Button
        {
            AutomationId = UiId("Form.PasteSecret"),
            Text = AppResource.TotpPaste,
            Style = (Style)FindStaticResource("FormLinkButtonStyle")
        };
        Grid.SetColumn(PasteSecretButton, 1);
        PasteSecretButton.Clicked += OnPasteSecretClicked;
        secretRow.Children.Add(PasteSecretButton);

        ToggleSecretButton = new Button
        {
            AutomationId = UiId("Form.ToggleSecret"),
            Style = (Style)FindStaticResource("FormLinkButtonStyle"),
            IsVisible = false
        };
        Grid.SetColumn(ToggleSecretButton, 1);
        ToggleSecretButton.SetBinding(Button.TextProperty, "SecretToggleText");
        ToggleSecretButton.Clicked += OnToggleSecretClicked;
        secretRow.Children.Add(ToggleSecretButton);

        SecretField = new FormFieldFrame();
        SecretField.SetValue(FormFieldFrame.LabelProperty, AppResource.NewTOTPPageSecret);
        SecretField.SetValue(FormFieldFrame.IsRequiredProperty, true);
        SecretField.SetValue(FormFieldFrame.IsLabelVisibleProperty, false);
        SecretField.SetValue(FormFieldFrame.ErrorUiIdProperty, UiId("Form.SecretError"));
        SecretField.SetBinding(FormFieldFrame.ErrorTextProperty, "Form.SecretError");
        SecretField.SetValue(FormFieldFrame.FieldContentProperty, secretRow);
        fields.Children.Add(SecretField);

        root.Children.Add(fields);

        // Advanced options
        var advanced = new VerticalStackLayout { Spacing = 10 };

        AdvancedButton = new Button
        {
            AutomationId = UiId("Form.Advanced"),
            Style = (Style)FindStaticResource("FormLinkButtonStyle"),
            HorizontalOptions = LayoutOptions.Start
        };
        AdvancedButton.Clicked += OnAdvancedClicked;
        advanced.Children.Add(AdvancedButton);

        AdvancedBlock = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10,
            IsVisible = false
        };

        AlgorithmPicker = new Picker();
        AlgorithmField = CreatePickerField(0, AppResource.TotpAlgorithm, AlgorithmPicker, "Form.Algorithm", OnAlgorithmChanged);
        AdvancedBlock.Children.Add(AlgorithmField);

        DigitsPicker = new Picker();
        DigitsField = CreatePickerField(1, AppResource.TotpDigits, DigitsPicker, "Form.Digits", OnDigitsChanged);
        AdvancedBlock.Children.Add(DigitsField);

        PeriodPicker = new Picker();
        PeriodField = CreatePickerField(2, AppResource.TotpPeriod, PeriodPicker, "Form.Period", OnPeriodChanged);
        AdvancedBlock.Children.Add(PeriodField);

        advanced.Children.Add(AdvancedBlock);
        root.Children.Add(advanced);

        // Key check
        KeyCheckBorder = new Border
        {
            Padding = new Thickness(12, 10),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
        };
        KeyCheckBorder.SetBinding(VisualElement.IsVisibleProperty, "IsKeyCheckVisible");

        var keyValidTrigger = new DataTrigger(typeof(Border)) { Binding = new Binding("IsKeyValid"), Value = true };
        keyValidTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("SuccessSoftBackground") });
        KeyCheckBorder.Triggers.Add(keyValidTrigger);

        KeyCheckLabel = new Label
        {
            AutomationId = UiId("Form.KeyCheck"),
            FontSize = 14
        };
        SetThemedResource(KeyCheckLabel, Label.TextColorProperty, "TextColor");

        var keyInvalidTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("IsKeyInvalid"), Value = true };
        keyInvalidTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = FindStaticResource("DangerText") });
        KeyCheckLabel.Triggers.Add(keyInvalidTrigger);

        var messageSpan = new Span();
        messageSpan.SetBinding(Span.TextProperty, "KeyCheckMessage");

        var codeSpan = new Span { FontSize = 20 };
        codeSpan.SetBinding(Span.TextProperty, "KeyCheckCodeSuffix");
        codeSpan.SetValue(Span.FontFamilyProperty, FindStaticResource("MonospaceFontFamily"));

        var keyCheckText = new FormattedString();
        keyCheckText.Spans.Add(messageSpan);
        keyCheckText.Spans.Add(codeSpan);
        KeyCheckLabel.FormattedText = keyCheckText;

        KeyCheckBorder.Content = KeyCheckLabel;
        root.Children.Add(KeyCheckBorder);

        // Duplicate warning
        DuplicateLabel = new Label
        {
            AutomationId = UiId("Form.DuplicateWarning"),
            Style = (Style)FindStaticResource("FormHintLabelStyle")
        };
        DuplicateLabel.SetBinding(Label.TextProperty, "DuplicateWarning");
        DuplicateLabel.SetBinding(VisualElement.IsVisibleProperty, "HasDuplicateWarning");
        root.Children.Add(DuplicateLabel);

        // Save error
        SaveErrorBanner = new Border { Style = (Style)FindStaticResource("FormErrorBannerStyle") };
        SaveErrorBanner.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Form.SaveError", converter: (IValueConverter)FindStaticResource("StringIsNotNullOrEmptyConverter")));

        SaveErrorLabel = new Label
        {
            AutomationId = UiId("Form.SaveError"),
            Style = (Style)FindStaticResource("FormErrorLabelStyle")
        };
        SaveErrorLabel.SetBinding(Label.TextProperty, "Form.SaveError");

        SaveErrorBanner.Content = SaveErrorLabel;
        root.Children.Add(SaveErrorBanner);

        Content = root;
    }

    private Grid CreateMethodTile(
        Style borderStyle,
        Style titleStyle,
        Style hintStyle,
        string title,
        Label hintLabel,
        Button button,
        string uiId,
        EventHandler clicked)
    {
        // Each tile starts hidden with a fixed height of 60.
        var tile = new Grid { HeightRequest = 60, IsVisible = false };

        // The text ignores input, and the button, added after the border, is drawn above it and
        // takes the taps.
        var text = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(12, 0),
            Spacing = 2,
            InputTransparent = true
        };
        text.Children.Add(new Label { Text = title, Style = titleStyle });
        // The caller supplies the hint label, so the image tile can keep its own ImageHintLabel,
        // created without text, and still share the hint style.
        hintLabel.Style = hintStyle;
        text.Children.Add(hintLabel);

        tile.Children.Add(new Border { Style = borderStyle, Content = text });

        button.AutomationId = UiId(uiId);
        button.Style = (Style)FindStaticResource("RowFocusButtonStyle");
        button.Clicked += clicked;
        tile.Children.Add(button);

        return tile;
    }

    private FormFieldFrame CreatePickerField(int column, string label, Picker picker, string uiId, EventHandler changed)
    {
        var field = new FormFieldFrame();
        Grid.SetColumn(field, column);
        field.SetValue(FormFieldFrame.LabelProperty, label);

        picker.AutomationId = UiId(uiId);
        // On Android the label also becomes the picker's title.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            picker.Title = label;
        picker.Style = (Style)FindStaticResource("FormPickerStyle");
        picker.SelectedIndexChanged += changed;

        field.SetValue(FormFieldFrame.FieldContentProperty, picker);
        return field;
    }

    private void SetThemedResource(BindableObject target, BindableProperty property, string key)
    {
        var value = FindStaticResource(key);
        // Passing the same value for light and dark gives one resource for both themes.
        target.SetAppTheme(property, value, value);
    }

    private object FindStaticResource(string key)
    {
        // The view's own dictionary wins over the application's, and a key missing from both
        // throws instead of yielding null.
        if (Resources.TryGetValue(key, out var local))
            return local;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var shared))
            return shared;
        throw new KeyNotFoundException($"Static resource '{key}' not found.");
    }

    private static string UiId(string id)
    {
        // The id goes through UiIdExtension as it would in markup, with a null service provider.
        return ((IMarkupExtension<string>)new UiIdExtension { Id = id }).ProvideValue(null!);
    }
}
