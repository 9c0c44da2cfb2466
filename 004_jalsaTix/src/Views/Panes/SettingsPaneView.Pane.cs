using jalsaTix.Autofill;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Panes;

/// <summary>
/// The pane's state: its host page, view model and account-button controller, and the
/// appearing/disappearing steps that bring the rows in line with the stored settings.
/// </summary>
public partial class SettingsPaneView
{
    /// <summary>The user portal (personal account) on the site of the privacy and terms links.</summary>
    private const string LKUrl = "https://vault-app.example/lk";

    private Page? _host;
    private AuthButtonController? _authController;
    private Window? _resumeWindow;
    private bool _suppressAutofillToggle;
    private bool _suppressQuickAccessToggle;
    private bool _isQuickAccessBusy;
    private bool _isSyncInProgress;

    public SettingsPaneView()
    {
        InitializeComponent();
        WindowsThemePicker.ItemsSource = new[]
        {
            AppResource.WindowsThemeSystem, AppResource.WindowsThemeLight, AppResource.WindowsThemeDark,
        };
        // The last entry, past AllowedMinutes, is "never" (0 minutes).
        WindowsAutoLockPicker.ItemsSource = WindowsAutoLockSettings.AllowedMinutes
            .Select(minutes => $"{minutes} min")
            .Append(AppResource.WindowsAutoLockNever)
            .ToList();
        AttachWindowsUpdateRow();
    }

    /// <summary>The page that shows the pane's popups and pages; it also hosts the account button.</summary>
    public Page? Host
    {
        get => _host;
        set
        {
            _host = value;
            _authController = value is null
                ? null
                : new AuthButtonController(value, nameof(SettingsPaneView), SetAuthLoading, UpdateAuthButtonUi);
        }
    }

    /// <summary>Account button controller; set once <see cref="Host"/> is.</summary>
    public AuthButtonController AuthController => _authController!;

    private SettingsViewModel ViewModel => (SettingsViewModel)BindingContext;

    /// <summary>Sets the quick-access switch without running its Toggled handler.</summary>
    private void SetQuickAccessSwitchSilently(bool value)
    {
        _suppressQuickAccessToggle = true;
        try
        {
            SwitchDiscountCardShortcut.IsToggled = value;
        }
        finally
        {
            _suppressQuickAccessToggle = false;
        }
    }

    public void OnPaneAppearing()
    {
        UnsubscribeWindowResumed();
        VaultLockService.Locking -= OnVaultLocking;
        VaultLockService.Locking += OnVaultLocking;
        _resumeWindow = Window;
        if (_resumeWindow is not null)
        {
            _resumeWindow.Resumed += OnWindowResumed;
        }

        if (BindingContext is not SettingsViewModel viewModel)
        {
            return;
        }

        viewModel.InitData();
        EnabledPIN(viewModel.IsEnablePIN());
        // The switches and pickers are set with their handlers detached: showing the stored
        // value saves, tracks or offers nothing.
        SetSilently(SwitchEnabledFinger, EnabledFinger_Switch_Toggled, viewModel.IsEnableFinger());
        SetSilently(SwitchAutoSync, AutoSync_Switch_Toggled, viewModel.IsAutoSync());
        SetSilently(SwitchNewYearMood, NewYearMood_Switch_Toggled, viewModel.IsNewYearMoodEnabled());
        SetSilently(SwitchAnalyticsConsent, AnalyticsConsent_Switch_Toggled, AnalyticsConsentService.IsGranted);
        LabelLastTimeSync.Text = viewModel.StringLastTimeSync;
        OnWebDavChanged(WebDavHostName, new TextChangedEventArgs(null, WebDavHostName.Text));
        SetImageButtonEye(ImageButtonEye, ItemPassword.IsPassword);

        // As on resume: the autofill switch follows the system state while the plan allows it.
        if (Features.IsAvailableAutofill())
        {
            _suppressAutofillToggle = true;
            try
            {
                SwitchEnabledAutofill.IsToggled = AutofillInfo.AutofillServiceEnabled();
            }
            finally
            {
                _suppressAutofillToggle = false;
            }
        }

        WindowsThemePicker.SelectedIndexChanged -= OnWindowsThemeChanged;
        WindowsThemePicker.SelectedIndex = ThemeService.GetPreferredTheme() switch
        {
            AppTheme.Light => 1,
            AppTheme.Dark => 2,
            _ => 0,
        };
        WindowsThemePicker.SelectedIndexChanged += OnWindowsThemeChanged;

        var minutes = WindowsAutoLockSettings.GetMinutes();
        var index = Array.IndexOf(WindowsAutoLockSettings.AllowedMinutes, minutes);
        WindowsAutoLockPicker.SelectedIndexChanged -= OnWindowsAutoLockChanged;
        WindowsAutoLockPicker.SelectedIndex = index >= 0 ? index : WindowsAutoLockSettings.AllowedMinutes.Length;
        WindowsAutoLockPicker.SelectedIndexChanged += OnWindowsAutoLockChanged;
        UpdateWindowsAutoLockNeverWarning(index >= 0 ? minutes : WindowsAutoLockSettings.NeverMinutes);

        _ = RefreshPaneAsync(viewModel);
    }

    private static void SetSilently(Switch target, EventHandler<ToggledEventArgs> handler, bool value)
    {
        target.Toggled -= handler;
        target.IsToggled = value;
        target.Toggled += handler;
    }

    /// <summary>Keeps what was typed in the pane (password lifetime, clipboard clear, WebDAV account) when it is left.</summary>
    public void OnPaneDisappearing()
    {
        UnsubscribeWindowResumed();
        VaultLockService.Locking -= OnVaultLocking;
        if (IsVisible && BindingContext is SettingsViewModel viewModel)
        {
            _ = viewModel.SaveData();
        }
    }

    /// <summary>A lock while the pane shows (window closed, Lock now, idle) keeps what was typed, before the store closes.</summary>
    private void OnVaultLocking(object? sender, LockReason reason) => OnPaneDisappearing();

    private async Task RefreshPaneAsync(SettingsViewModel viewModel)
    {
        try
        {
            SetQuickAccessSwitchSilently(await DiscountQuickAccessService.IsEnabledAsync());
            await UpdateDiscountQuickAccessSwitchAsync();
            await viewModel.RefreshAutofillSetupAsync();
            if (_authController is not null)
            {
                await _authController.UpdateAuthButtonAsync();
            }
        }
        catch (Exception)
        {
            // ignored: the rows keep what they show
        }
    }
}
