using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services.Layout;
using ShellSection = jalsaTix.Services.Layout.ShellSection;

namespace jalsaTix.Views;

public partial class NavRailView
{
    ShellSection _selectedSection;

    public event EventHandler<ShellSection>? SectionRequested;
    public event EventHandler? ChevronClicked;
    public event EventHandler? AuthClicked;
    public event EventHandler? SubscriptionBannerClicked;
    public event EventHandler? AppNameClicked;
    public event EventHandler? LockNowClicked;

    public NavRailView()
    {
        InitializeComponent();
        // Names are applied on Loaded because the native buttons, and so their handlers, may not
        // exist yet during construction.
        Loaded += OnLoadedApplyAutomationNames;
    }

    private void OnLoadedApplyAutomationNames(object? sender, EventArgs e)
    {
        AutomationProperties.SetName(ButtonCategories, AppResource.CategoriesTitle);
        AutomationProperties.SetName(ButtonTotp, AppResource.TOTPPageTitle);
        AutomationProperties.SetName(ButtonSettings, AppResource.SettingsTitle);
        AutomationProperties.SetName(ButtonSupport, AppResource.SupportTitle);
        AutomationProperties.SetName(WindowsLockNowButton, AppResource.WindowsLockNowButton);
        AutomationProperties.SetName(SubscriptionBannerButton, AppResource.SubscriptionTerms);
        AutomationProperties.SetName(AuthButtonElement, AppResource.AuthButton);

        // The same names are written again on the native WinUI buttons so the platform automation
        // tree carries them too.
        SetNativeAutomationName(ButtonCategories, AppResource.CategoriesTitle);
        SetNativeAutomationName(ButtonTotp, AppResource.TOTPPageTitle);
        SetNativeAutomationName(ButtonSettings, AppResource.SettingsTitle);
        SetNativeAutomationName(ButtonSupport, AppResource.SupportTitle);
        SetNativeAutomationName(WindowsLockNowButton, AppResource.WindowsLockNowButton);
        SetNativeAutomationName(SubscriptionBannerButton, AppResource.SubscriptionTerms);
        SetNativeAutomationName(AuthButtonElement, AppResource.AuthButton);
    }

    private static void SetNativeAutomationName(Button button, string name)
    {
        // The native name is set only once a WinUI handler exists; on other platforms, or before
        // the handler is attached, the MAUI name alone applies.
#if WINDOWS
        if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button nativeButton)
        {
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(nativeButton, name);
        }
#endif
    }

    /// <summary>
    /// Labels follow the effective state, so in a collapsed rail only icons show.
    /// </summary>
    public void ApplyRailBand(NavRailState rawRailBand, NavRailState effectiveRail, bool collapsedByUser)
    {
        var expanded = effectiveRail == NavRailState.LabeledRail;

        AppNameLabel.IsVisible = expanded;
        AppNameButton.IsVisible = expanded;
        LabelCategories.IsVisible = expanded;
        LabelTotp.IsVisible = expanded;
        LabelSettings.IsVisible = expanded;
        LabelSupport.IsVisible = expanded;
        AuthLabel.IsVisible = expanded;
        LockLabel.IsVisible = expanded;

        // The chevron follows the raw band, not the effective one, so it stays visible while the
        // user has collapsed a rail that has room to expand; hiding it on the effective state
        // would leave no way back.
        ChevronButton.IsVisible = rawRailBand == NavRailState.LabeledRail;
        // The glyph and its accessible name both flip on collapsedByUser, so they must change
        // together: "›" means expand, "‹" means collapse.
        ChevronButton.Text = collapsedByUser ? "›" : "‹";
        AutomationProperties.SetName(
            ChevronButton,
            collapsedByUser ? AppResource.NavRailExpand : AppResource.NavRailCollapse);
    }

    public void SetSelectedSection(ShellSection section)
    {
        // The section is stored before the visuals change; each item gets selected or not, so
        // exactly one shows as selected when the section matches one of the four.
        _selectedSection = section;

        SetItemSelected(ItemCategoriesBorder, IndicatorCategories, section == ShellSection.Categories);
        SetItemSelected(ItemTotpBorder, IndicatorTotp, section == ShellSection.Totp);
        SetItemSelected(ItemSettingsBorder, IndicatorSettings, section == ShellSection.Settings);
        SetItemSelected(ItemSupportBorder, IndicatorSupport, section == ShellSection.Support);
    }

    static void SetItemSelected(Border border, BoxView indicator, bool isSelected)
    {
        indicator.IsVisible = isSelected;
        // "Selected" and "Normal" must match visual state names defined for NavRailItemStyle.
        VisualStateManager.GoToState(border, isSelected ? "Selected" : "Normal");
    }

    void OnCategoriesClicked(object? sender, EventArgs e)
        => SectionRequested?.Invoke(this, ShellSection.Categories);

    void OnTotpClicked(object? sender, EventArgs e)
        => SectionRequested?.Invoke(this, ShellSection.Totp);

    void OnSettingsClicked(object? sender, EventArgs e)
        => SectionRequested?.Invoke(this, ShellSection.Settings);

    void OnSupportClicked(object? sender, EventArgs e)
        => SectionRequested?.Invoke(this, ShellSection.Support);

    void OnChevronClicked(object? sender, EventArgs e)
        => ChevronClicked?.Invoke(this, EventArgs.Empty);

    void OnAuthClicked(object? sender, EventArgs e)
        => AuthClicked?.Invoke(this, EventArgs.Empty);

    void OnSubscriptionBannerClicked(object? sender, EventArgs e)
        => SubscriptionBannerClicked?.Invoke(this, EventArgs.Empty);

    void OnAppNameClicked(object? sender, EventArgs e)
        => AppNameClicked?.Invoke(this, EventArgs.Empty);

    void OnLockNowClicked(object? sender, EventArgs e)
        => LockNowClicked?.Invoke(this, EventArgs.Empty);

    public void SetAuthSectionVisible(bool visible)
        => AuthItemBorder.IsVisible = visible;

    public void SetAuthLoading(bool isLoading)
    {
        AuthLoadingView.IsVisible = isLoading;
        AuthLoadingView.IsRunning = isLoading;
    }

    public Task UpdateAuthButtonUi(Services.Auth.AuthUiState state)
    {
        // The placeholder icon and the connected avatar with badge are mutually exclusive.
        AuthLoginIcon.IsVisible = !state.IsAuthenticated;
        AuthConnectedBorder.IsVisible = state.IsAuthenticated;
        AuthSystemLogoImage.IsVisible = state.IsAuthenticated;

        // A blank DisplayText falls back to the generic user-name text rather than showing an
        // empty label.
        AuthLabel.Text = state.IsAuthenticated
            ? (string.IsNullOrWhiteSpace(state.DisplayText) ? AppResource.AuthUserName : state.DisplayText)
            : AppResource.AuthButton;

        if (state.IsAuthenticated)
        {
            if (state.IsEmail)
            {
                AuthSystemLogoImage.Source = ImageSource.FromFile("talvetec_logo_badge.png");
                AuthConnectedImage.Source = ImageSource.FromFile("talvetec_account_avatar.png");
            }
            else
            {
                // Any authenticated state that is neither email nor Google is treated as VK ID.
                var cachedUrl = state.IsGoogle
                    ? Services.GoogleAuth.GoogleUserInfoService.GetCachedPhotoUrl()
                    : Services.VKIDAuth.VKIDUserInfoStorage.GetCachedPhotoUrl();
                AuthSystemLogoImage.Source = state.IsGoogle
                    ? ImageSource.FromFile("google_icon.png")
                    : ImageSource.FromFile("vk_id_logo_white.png");
                // Without a cached photo URL the white placeholder is used.
                AuthConnectedImage.Source = string.IsNullOrWhiteSpace(cachedUrl)
                    ? ImageSource.FromFile("person_placeholder_white.png")
                    : ImageSource.FromUri(new Uri(cachedUrl));
            }
        }

        // The method runs synchronously; the Task only fits callers that await it.
        return Task.CompletedTask;
    }
}
