/*
 * Builds the main tabbed screen shown once the vault is open, creating the category, TOTP,
 * settings and support pages as tabs in that order. The constructor subscribes to the
 * authorization-status event before requesting the status check, so the handler is attached when
 * the result is raised, and any exception from that setup is swallowed. It then notifies the app,
 * records analytics, stores the "IsAuthAlready" flag and applies the unlocked window state. The
 * handler removes itself on its first call, so it runs at most once per page instance.
 */
using jalsaTix.Services;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Subscriptions;
using jalsaTix.Windows;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Storage;

namespace jalsaTix.Views;

public partial class MainPage : Microsoft.Maui.Controls.TabbedPage
{
    private CategoryPage _categoryPage;
    private TOTPPage _totpPage;
    private SettingsPage _settingsPage;
    private SupportPage _supportPage;

    // Публичный доступ к странице TOTP
    public TOTPPage TotpPage => _totpPage;

    public MainPage(ShowedPage showedPage)
    {
        InitializeComponent();

        _categoryPage = new CategoryPage(showedPage);
        Children.Add(_categoryPage);
        _totpPage = new TOTPPage();
        Children.Add(_totpPage);
        _settingsPage = new SettingsPage();
        Children.Add(_settingsPage);
        _supportPage = new SupportPage();
        Children.Add(_supportPage);

        try
        {
            // подпишемся на события готовности авторизации
            Subscriptions.Subscriptions.Instance.EventAuthorizationStatusChanged += OnAuthorizationStatusChanged;
            // Needs _categoryPage, so it must follow the page's creation above.
            Subscriptions.Subscriptions.Instance.CheckUserAuthorizationStatus(_categoryPage);
        }
        catch (Exception)
        {
        }

        // Отмечаем, что вход в аккаунт завершен
        ((App)App.Current).NotifyAuthorizationCompleted();

        // Трекинг главного экрана
        AnalyticsService.TrackMainPage();
        AnalyticsFunnel.MainShown();

        // Мы точно знаем, что авторизация прошла
        Preferences.Default.Set("IsAuthAlready", true);

        DiscountQuickAccessService.OnVaultUnlocked();
        ConfigureWindowsUnlockedWindowAppearance();
    }

    /// <summary>
    /// Drops the locked-window look and restarts the idle timer at the moment of unlock.
    /// </summary>
    private static void ConfigureWindowsUnlockedWindowAppearance()
    {
        WindowStateService.ClearLockedAppearance();
        WindowsAutoLockService.Instance.ResetIdleTimer();
    }

    private async Task CheckSubscriptionOnStartup()
    {
        var subscriptions = Subscriptions.Subscriptions.Instance;
        bool shouldCheck = await subscriptions.ShouldCheckSubscriptionOnStartup();

        if (shouldCheck)
        {
            subscriptions.GetPurchaseProduct(_categoryPage);
        }
    }

    private async void OnAuthorizationStatusChanged(object sender, EventArgs e)
    {
        // Detaching first keeps later status changes from rerunning the review and subscription
        // checks.
        Subscriptions.Subscriptions.Instance.EventAuthorizationStatusChanged -= OnAuthorizationStatusChanged;

        var subscriptions = Subscriptions.Subscriptions.Instance;
        // После успешной авторизации проверяем подписку
        if (subscriptions.AuthorizationStatus == Subscriptions.Subscriptions.UserAuthStatus.Authorized)
        {
            _supportPage.CheckReviewAvailability();
         }

        bool shouldCheck = await subscriptions.ShouldCheckSubscriptionOnStartup();
        // Skips the purchase lookup when the subscription was already checked in this session.
        if (shouldCheck && !subscriptions.IsSubscriptionChecked)
        {
            subscriptions.GetPurchaseProduct(null);
        }
    }
}
