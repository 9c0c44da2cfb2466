/*
 * Shows a live strength rating for a bound password: each change re-runs PasswordStrengthValidator
 * and pushes its result into a label, a progress bar and a suggestions label. The constructor and
 * the Password property callback both route into UpdateIndicator, which also stores the last
 * evaluation in Evaluation. Colours come from theme-aware resource pairs chosen by strength.
 */
using jalsaTix.Services;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views;

public partial class PasswordStrengthView : ContentView
{
    /// <summary>
    /// Two-way binding lets a host page bind entry text here; each change reaches
    /// OnPasswordChanged.
    /// </summary>
    public static readonly BindableProperty PasswordProperty = BindableProperty.Create(
        nameof(Password),
        typeof(string),
        typeof(PasswordStrengthView),
        string.Empty,
        BindingMode.TwoWay,
        propertyChanged: OnPasswordChanged);

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    /// <summary>
    /// Set only by UpdateIndicator, so it holds the evaluation of the most recently displayed
    /// password.
    /// </summary>
    public jalsaTix.ItemDataLib.Security.PasswordEvaluation? Evaluation { get; private set; }

    public PasswordStrengthView()
    {
        InitializeComponent();
        // Evaluates the empty password once so the label, bar and colours have a state before any
        // bound value arrives.
        UpdateIndicator(string.Empty);
    }

    private static void OnPasswordChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is PasswordStrengthView view)
        {
            // A null new value becomes the empty string before reaching the validator.
            view.UpdateIndicator(newValue as string ?? string.Empty);
        }
    }

    private void UpdateIndicator(string password)
    {
        var result = PasswordStrengthValidator.ValidatePassword(password);
        Evaluation = result.Evaluation;
        
        LabelStrength.Text = PasswordStrengthValidator.GetStrengthText(result.Strength);
        // Maps the score onto the bar's 0 to 1 range; a score of 65 gives 0.65.
        ProgressBarStrength.Progress = result.Score / 100.0;
        
        switch (result.Strength)
        {
            case PasswordStrength.Weak:
                // Each light/dark pair is read from application resources by key, so these keys
                // must exist there; the colour follows the current theme.
                LabelStrength.SetAppThemeColor(Label.TextColorProperty, 
                    (Color)Application.Current!.Resources["PasswordStrengthWeakLight"],
                    (Color)Application.Current!.Resources["PasswordStrengthWeakDark"]);
                ProgressBarStrength.SetAppThemeColor(ProgressBar.ProgressColorProperty,
                    (Color)Application.Current!.Resources["PasswordStrengthWeakLight"],
                    (Color)Application.Current!.Resources["PasswordStrengthWeakDark"]);
                break;
            case PasswordStrength.Medium:
                LabelStrength.SetAppThemeColor(Label.TextColorProperty,
                    (Color)Application.Current!.Resources["PasswordStrengthMediumLight"],
                    (Color)Application.Current!.Resources["PasswordStrengthMediumDark"]);
                ProgressBarStrength.SetAppThemeColor(ProgressBar.ProgressColorProperty,
                    (Color)Application.Current!.Resources["PasswordStrengthMediumLight"],
                    (Color)Application.Current!.Resources["PasswordStrengthMediumDark"]);
                break;
            // Covers Strong and any other strength value.
            default:
                LabelStrength.SetAppThemeColor(Label.TextColorProperty,
                    (Color)Application.Current!.Resources["PasswordStrengthStrongLight"],
                    (Color)Application.Current!.Resources["PasswordStrengthStrongDark"]);
                ProgressBarStrength.SetAppThemeColor(ProgressBar.ProgressColorProperty,
                    (Color)Application.Current!.Resources["PasswordStrengthStrongLight"],
                    (Color)Application.Current!.Resources["PasswordStrengthStrongDark"]);
                break;
        }
        
        // Suggestions stay hidden for strong passwords even when the validator returns some.
        if (result.Suggestions.Count > 0 && result.Strength != PasswordStrength.Strong)
        {
            LabelSuggestions.IsVisible = true;
            // Two suggestions "a" and "b" become "• a\n• b".
            LabelSuggestions.Text = "• " + string.Join("\n• ", result.Suggestions);
        }
        else
        {
            LabelSuggestions.IsVisible = false;
        }
    }
}
