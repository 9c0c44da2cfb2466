namespace jalsaTix.Services;

/// <summary>
/// The user's theme choice (light, dark or follow the system): kept in preferences and applied
/// to <see cref="Application.UserAppTheme"/>.
/// </summary>
public static class ThemeService
{
    /// <summary>Preference holding "light", "dark" or "system".</summary>
    public const string PreferenceKey = "Windows.Theme";

    /// <summary>The saved choice; anything but light or dark follows the system.</summary>
    public static AppTheme GetPreferredTheme() => ToAppTheme(Preferences.Default.Get(PreferenceKey, "system"));

    /// <summary>Saves the choice ("light", "dark", "system") and applies it at once.</summary>
    public static void SetPreferredTheme(string theme)
    {
        Preferences.Default.Set(PreferenceKey, theme);
        if (Application.Current is { } app)
            app.UserAppTheme = ToAppTheme(theme);
        AnalyticsService.TrackThemeChanged(theme);
    }

    /// <summary>
    /// The app's colour dictionary (Resources/Styles/Colors.xaml) as merged into the application
    /// resources, or null before they are loaded.
    /// </summary>
    public static ResourceDictionary? ThemeDictionary =>
        Application.Current?.Resources.MergedDictionaries.FirstOrDefault(
            d => d.Source?.OriginalString.EndsWith("Colors.xaml", StringComparison.OrdinalIgnoreCase) == true);

    private static AppTheme ToAppTheme(string theme) => theme switch
    {
        "light" => AppTheme.Light,
        "dark" => AppTheme.Dark,
        _ => AppTheme.Unspecified,
    };
}
