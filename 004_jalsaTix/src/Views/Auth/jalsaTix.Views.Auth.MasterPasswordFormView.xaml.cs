/*
 * Implements a MAUI form control for choosing a master password, with two entry fields, a
 * four-segment strength bar and a checklist with one row per rule. Each edit in either field is
 * written back to the bindable Password or Repeat property. Each edit then re-runs
 * MasterPasswordFormState.Evaluate, whose result is published through State and drives the bar,
 * the checklist and the mismatch error. Values arriving from a binding are copied into a field
 * only when the text actually differs. The constructor must build the segments and rule rows
 * before the first Refresh, because the Apply methods index into those arrays.
 */
using jalsaTix.Services.Accessibility;
using jalsaTix.Resources;
using jalsaTix.ItemDataLib.Security;
using Microsoft.Maui.Controls.Shapes;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace jalsaTix.Views.Auth;

public partial class MasterPasswordFormView : VerticalStackLayout
{
    /// <summary>
    /// Width and height of each rule's check or cross glyph.
    /// </summary>
    private const double IconSize = 15d;
    private const double SegmentHeight = 6d;

    /// <summary>
    /// Two-way: a bound value is pushed into PasswordField here, and user edits flow back through
    /// OnPasswordTextChanged.
    /// </summary>
    public static readonly BindableProperty PasswordProperty = BindableProperty.Create(
        nameof(Password), typeof(string), typeof(MasterPasswordFormView), string.Empty,
        BindingMode.TwoWay, propertyChanged: (b, _, v) =>
            ((MasterPasswordFormView)b).OnPasswordPropertyChanged(v as string));

    public static readonly BindableProperty RepeatProperty = BindableProperty.Create(
        nameof(Repeat), typeof(string), typeof(MasterPasswordFormView), string.Empty,
        BindingMode.TwoWay, propertyChanged: (b, _, v) =>
            ((MasterPasswordFormView)b).OnRepeatPropertyChanged(v as string));

    /// <summary>
    /// OneWayToSource with a private setter, so the view only publishes the evaluated state to its
    /// binding source and never reads one in.
    /// </summary>
    public static readonly BindableProperty StateProperty = BindableProperty.Create(
        nameof(State), typeof(MasterPasswordFormState), typeof(MasterPasswordFormView), null,
        BindingMode.OneWayToSource);

    /// <summary>
    /// Defaults to visible and simply toggles WarningPlate.
    /// </summary>
    public static readonly BindableProperty IsWarningVisibleProperty = BindableProperty.Create(
        nameof(IsWarningVisible), typeof(bool), typeof(MasterPasswordFormView), true,
        BindingMode.OneWay, propertyChanged: (b, _, v) =>
            ((MasterPasswordFormView)b).WarningPlate.IsVisible = (bool)v);

    /// <summary>
    /// Forwards the same font size to both password fields.
    /// </summary>
    public static readonly BindableProperty FieldFontSizeProperty = BindableProperty.Create(
        nameof(FieldFontSize), typeof(double), typeof(MasterPasswordFormView), 15d,
        BindingMode.OneWay, propertyChanged: (b, _, v) =>
        {
            var view = (MasterPasswordFormView)b;
            view.PasswordField.FieldFontSize = (double)v;
            view.RepeatField.FieldFontSize = (double)v;
        });

    /// <summary>
    /// Strength bar segments; ApplyScale colours the first (int)state.Level of them as active.
    /// </summary>
    private readonly Border[] m_segments = new Border[4];

    /// <summary>
    /// Indexed by position in BuildRules, so it needs at least as many entries as
    /// MasterPasswordRule has values.
    /// </summary>
    private static readonly string[] RuleUiIds =
    [
        UiIdExtension.Resolve("MasterPassword.Rule.Length"),
        UiIdExtension.Resolve("MasterPassword.Rule.Case"),
        UiIdExtension.Resolve("MasterPassword.Rule.Digit"),
        UiIdExtension.Resolve("MasterPassword.Rule.Special"),
        UiIdExtension.Resolve("MasterPassword.Rule.NotCommon")
    ];

    /// <summary>
    /// One row per rule; ApplyRules indexes it by (int)r.Rule, so the enum values must run from
    /// zero to count minus one.
    /// </summary>
    private readonly (Label Text, Path Glyph)[] m_rules = new (Label, Path)[Enum.GetValues<MasterPasswordRule>().Length];

    public MasterPasswordFormView()
    {
        InitializeComponent();
        // Segments and rows are created before Refresh so its Apply calls have controls to update.
        BuildScale();
        BuildRules();
        Refresh();
        // Starts warming up the common-password checker once the view is loaded; the returned task
        // is not awaited.
        Loaded += (_, _) => CommonPasswordChecker.WarmUpAsync();
    }

    public event EventHandler? SubmitRequested;

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string Repeat
    {
        get => (string)GetValue(RepeatProperty);
        set => SetValue(RepeatProperty, value);
    }

    public MasterPasswordFormState State
    {
        get => (MasterPasswordFormState)GetValue(StateProperty);
        private set => SetValue(StateProperty, value);
    }

    public bool IsWarningVisible
    {
        get => (bool)GetValue(IsWarningVisibleProperty);
        set => SetValue(IsWarningVisibleProperty, value);
    }

    public double FieldFontSize
    {
        get => (double)GetValue(FieldFontSizeProperty);
        set => SetValue(FieldFontSizeProperty, value);
    }

    public void FocusPassword() => PasswordField.FocusField();

    private void OnPasswordPropertyChanged(string? value)
    {
        // A null binding value is treated as empty, and an ordinal compare skips re-assigning
        // identical text to the field.
        var text = value ?? string.Empty;
        if (!string.Equals(PasswordField.Text, text, StringComparison.Ordinal))
            PasswordField.Text = text;
    }

    private void OnRepeatPropertyChanged(string? value)
    {
        var text = value ?? string.Empty;
        if (!string.Equals(RepeatField.Text, text, StringComparison.Ordinal))
            RepeatField.Text = text;
    }

    private void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        // Write back first so Refresh evaluates the current text.
        Password = PasswordField.Text;
        Refresh();
    }

    private void OnRepeatTextChanged(object sender, TextChangedEventArgs e)
    {
        Repeat = RepeatField.Text;
        Refresh();
    }

    /// <summary>
    /// Pressing Enter in the first field moves focus to the repeat field.
    /// </summary>
    private void OnPasswordCompleted(object sender, EventArgs e) =>
        RepeatField.FocusField();

    /// <summary>
    /// Pressing Enter in the repeat field raises SubmitRequested; subscribers can consult State.
    /// </summary>
    private void OnRepeatCompleted(object sender, EventArgs e) =>
        SubmitRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Only the mismatch message is recomputed, since whether it shows depends on whether the
    /// repeat field has focus.
    /// </summary>
    private void OnRepeatFocusChanged(object sender, EventArgs e) =>
        ApplyMismatch(MasterPasswordFormState.Evaluate(Password, Repeat));

    private void Refresh()
    {
        // One evaluation feeds State and all three visual updates, so they stay consistent.
        var state = MasterPasswordFormState.Evaluate(Password, Repeat);
        State = state;
        ApplyScale(state);
        ApplyRules(state);
        ApplyMismatch(state);
    }

    private void BuildScale()
    {
        for (var i = 0; i < m_segments.Length; i++)
        {
            // The height literal matches SegmentHeight.
            var segment = new Border
            {
                HeightRequest = 6d,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 3d }
            };

            m_segments[i] = segment;
            // Segment i goes in column i of row 0.
            ScaleGrid.Add(segment, i, 0);
        }
    }

    private void BuildRules()
    {
        for (var i = 0; i < m_rules.Length; i++)
        {
            var glyph = new Path
            {
                WidthRequest = IconSize,
                HeightRequest = IconSize,
                Aspect = Stretch.Uniform,
                StrokeThickness = 1.9,
                StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalOptions = LayoutOptions.Center
            };

            var text = new Label
            {
                AutomationId = RuleUiIds[i],
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };
            // Glyph sits in the auto-sized column and the label takes the remaining width.
            row.Add(glyph, 0, 0);
            row.Add(text, 1, 0);

            m_rules[i] = (text, glyph);
            RulesHost.Add(row);
        }
    }

    private void ApplyScale(MasterPasswordFormState state)
    {
        // For example, a level converting to 2 paints segments 0 and 1 in the active colour and
        // segments 2 and 3 in OverlayWhite18. The default arm gives Strong, Excellent and any
        // other level the strong colour.
        var fill = (int)state.Level;
        var activeColor = state.Level switch
        {
            MasterPasswordScaleLevel.Medium => "PasswordStrengthMediumDark",
            MasterPasswordScaleLevel.Weak => "PasswordStrengthWeakDark",
            _ => "PasswordStrengthStrongDark"
        };

        for (var i = 0; i < m_segments.Length; i++)
        {
            // Dynamic resources let the colours follow later changes to the resource dictionary.
            m_segments[i].SetDynamicResource(
                BackgroundColorProperty,
                i < fill ? activeColor : "OverlayWhite18");
        }

        // Any level not listed leaves the label empty.
        StrengthLabel.Text = state.Level switch
        {
            MasterPasswordScaleLevel.Weak => AppResource.WeakPassword,
            MasterPasswordScaleLevel.Medium => AppResource.MediumPassword,
            MasterPasswordScaleLevel.Strong => AppResource.StrongPassword,
            MasterPasswordScaleLevel.Excellent => AppResource.ExcellentPassword,
            _ => string.Empty
        };

        AutomationProperties.SetHelpText(StrengthLabel, AppResource.PasswordStrengthLabel);
    }

    private void ApplyRules(MasterPasswordFormState state)
    {
        foreach (var r in state.Rules)
        {
            // Rows are looked up by the rule's enum value, so only rules present in state.Rules
            // are updated.
            var row = m_rules[(int)r.Rule];
            var displayText = RuleText(r.Rule);
            row.Text.Text = displayText;
            row.Text.SetDynamicResource(
                Label.TextColorProperty,
                r.IsMet ? "TextColor" : "TextSecondaryColor");

            // Geometry and stroke are looked up from application resources at the time of this
            // call, not bound dynamically.
            row.Glyph.Data = (Geometry)FindResource(
                r.IsMet ? "AuthIconCheckGeometry" : "AuthIconCrossGeometry");
            row.Glyph.Stroke = new SolidColorBrush((Color)FindResource(
                r.IsMet ? "PasswordStrengthStrongDark" : "TextSecondaryColor"));

            // The accessible name joins the rule text with its met or not-met status so screen
            // readers announce both.
            AutomationNameHelper.SetName(row.Text,
                displayText + ", " + (r.IsMet ? AppResource.RuleMet : AppResource.RuleNotMet));
        }
    }

    private void ApplyMismatch(MasterPasswordFormState state)
    {
        // Setting null clears any error shown on the repeat field.
        RepeatField.ErrorText = state.ShouldShowMismatch(
            RepeatField.IsFieldFocused, Password, Repeat)
            ? AppResource.MasterPasswordMismatch
            : null;
    }

    /// <summary>
    /// The length rule's text has 15 formatted into its template; any value not listed falls back
    /// to the not-common text.
    /// </summary>
    private static string RuleText(MasterPasswordRule rule) => rule switch
    {
        MasterPasswordRule.Length => string.Format(
            AppResource.MasterRuleLength, 15),
        MasterPasswordRule.MixedCase => AppResource.MasterRuleCase,
        MasterPasswordRule.Digit => AppResource.MasterRuleDigit,
        MasterPasswordRule.Special => AppResource.MasterRuleSpecial,
        _ => AppResource.MasterRuleNotCommon
    };

    /// <summary>
    /// Returns null when there is no current application or the key is absent.
    /// </summary>
    private static object? FindResource(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(
            key, out object? resource) == true ? resource : null;
}
