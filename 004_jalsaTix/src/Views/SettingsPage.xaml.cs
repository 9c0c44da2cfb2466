/*
 * Code-behind for a settings page that hosts a settings pane, passes its appearing and
 * disappearing events to the pane and exposes the pane's auth controller. Static helpers let other
 * code raise list-refresh events and rebuild the window's root page on the UI thread. Other static
 * helpers switch the app culture from a localized language label, or turn a culture back into its
 * label. The two subscription handlers detach themselves after either the error event or the
 * success event fires.
 */
using System.Globalization;

using jalsaTix.Services.Auth;
using jalsaTix.Resources;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Layout;
using jalsaTix.Subscriptions;
using jalsaTix.ViewModels;
using jalsaTix.Views.Panes;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;

using AppResource = jalsaTix.Resources.AppResource;

namespace jalsaTix.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsPage : ContentPage, ISubscriptionPage, IAuthButtonHost
{
    /// <summary>
    /// These are static events, so the class holds every subscriber's handler until that subscriber
    /// removes it.
    /// </summary>
    public static event EventHandler? UpdateListCategories;
    public static event EventHandler? UpdateListItems;

    internal static void RaiseUpdateListCategories(object sender)
        => UpdateListCategories?.Invoke(sender, EventArgs.Empty);

    internal static void RaiseUpdateListItems(object sender)
    {
        // Also raises the TOTP data-changed event, so an item update reaches listeners of both
        // events.
        UpdateListItems?.Invoke(sender, EventArgs.Empty);
        TotpDataEvents.RaiseChanged();
    }

    public AuthButtonController AuthController => this.SettingsPane.AuthController;

    public SettingsPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        this.InitializeComponent();
        // The pane gets this page as its host; AuthController above is read back from the pane.
        this.SettingsPane.Host = this;
        this.SettingsPane.BindingContext = new SettingsViewModel(false);
    }

    public static bool IsNewYearPeriod()
    {
        var date = DateTime.Now;
        // Inclusive window in local time that crosses the year boundary, from December 15 to
        // January 14. For example, December 20 gives true and January 15 gives false.
        return (date.Month == 12 && date.Day >= 15) || (date.Month == 1 && date.Day <= 14);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        this.SettingsPane.OnPaneAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Only the error handler is detached here; the success handler is removed in the two
        // handlers below.
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= this.OnEventSubscriptionError;
        this.SettingsPane.OnPaneDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // On the root page (stack count 0 or 1) this returns true, which consumes the back press;
        // on deeper pages the base handling applies.
        return Navigation.NavigationStack.Count <= 1 || base.OnBackButtonPressed();
    }

    internal static void UpdateUI()
    {
        // Replaces the first window's page with a new navigation root, built on the dispatcher and
        // discarding the current page tree. The returned task is not awaited.
        Microsoft.Maui.Controls.Application.Current!.Dispatcher.DispatchAsync(() =>
        {
            (Microsoft.Maui.Controls.Application.Current as App)!.Windows[0].Page = new NavigationPage(AdaptiveShellHost.BuildRoot(ShowedPage.None, AdaptiveLayoutService.Current.CurrentLayout));
        });
    }

    public static void SetLanguage(string selectedLanguage)
    {
        // Any label not matched below, including an unknown one, falls back to English. A label
        // matches in any of the app's languages: the picker's names and the stored choice may be
        // in another language than the app's.
        var culture = new CultureInfo("en");
        if (IsNameOf(selectedLanguage, nameof(AppResource.LanguageRu)))
        {
            culture = new CultureInfo("ru");
        }
        else if (IsNameOf(selectedLanguage, nameof(AppResource.LanguageChineSimple)))
        {
            culture = new CultureInfo("zh-Hans");
        }
        else if (IsNameOf(selectedLanguage, nameof(AppResource.LanguageChineTradic)))
        {
            culture = new CultureInfo("zh-Hant");
        }

        // The label is stored as given, not the culture name, so passing the stored value back in
        // matches it again.
        Preferences.Set("language", selectedLanguage);
        AppResource.Culture = culture;

        // Setting the thread defaults as well means threads started later also use the chosen
        // culture.
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Exact, case-sensitive comparison of the label with the resource value looked up under each
    /// of the four cultures.
    /// </summary>
    private static bool IsNameOf(string label, string resourceKey) =>
        new[] { "en", "ru", "zh-Hans", "zh-Hant" }
            .Any(language => AppResource.ResourceManager.GetString(resourceKey, new CultureInfo(language)) == label);

    public static string GetCultureLanguage(CultureInfo culture)
    {
        string result;
        if (culture.TwoLetterISOLanguageName == "zh")
        {
            // Other Chinese culture names, such as zh-CN or zh-TW, fall back to the simplified
            // label.
            result = culture.Name switch
            {
                "zh-Hans" => AppResource.LanguageChineSimple,
                "zh-Hant" => AppResource.LanguageChineTradic,
                _ => AppResource.LanguageChineSimple,
            };
        }
        else
        {
            // Any culture that is neither Chinese nor Russian, for example de, maps to the English
            // label.
            result = culture.TwoLetterISOLanguageName == "ru" ? AppResource.LanguageRu : AppResource.LanguageEn;
        }

        return result;
    }

    private void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        // Whichever outcome fires first detaches both handlers, so the page stops listening for
        // the other.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= this.OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= this.OnEventSubscriptionError;
    }

    private void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= this.OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= this.OnEventSubscriptionError;
    }

    /// <summary>
    /// Explicit interface members forward to the private handlers, so these handlers can be called
    /// through ISubscriptionPage while staying off the page's public members.
    /// </summary>
    void ISubscriptionPage.OnEventSubscriptionError(object? sender, EventArgs e) => this.OnEventSubscriptionError(sender, e);
    void ISubscriptionPage.OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e) => this.OnEventInitBillingRuStoreSuccess(sender, e);
}
