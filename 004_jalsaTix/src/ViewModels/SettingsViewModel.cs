/*
 * Backs a settings screen. Settings are held in one SettingsData object loaded from DataStore when
 * the view model is constructed. Each toggle setter changes that object in place and passes a save
 * of the whole object to TrackPendingWrite, so any accepted host-name edit is written along with
 * the next toggle or SaveData call. Autofill state starts hidden and is filled only when
 * RefreshAutofillSetupAsync runs, which sets every derived autofill property at once and then
 * notifies bindings. Dialogs go through the ConfirmAsync delegate, which the caller must assign.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using jalsaTix.Autofill;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Autofill;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace jalsaTix.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by InitData and shared by every getter and setter below; it stays unset if InitData
        /// throws during construction.
        /// </summary>
        private SettingsData m_cashData;
        /// <summary>
        /// Both command fields are created on first read of their property and cached, so later
        /// reads return the same Command instance.
        /// </summary>
        private Command? m_selectAutofillServiceCommand;
        private Command? m_openBrowserAutofillSettingsCommand;
        public SettingsData CashData
        {
            get { return m_cashData; }
        }

        public string AppVersionText
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, AppResource.SettingsAppVersion, Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString);
            }
        }

        public string StringLastTimeSync 
        {
            get 
            {
                // DateTime.MinValue marks a store that has never synced; otherwise the UTC time
                // written by SetLastTimeSync is shown converted to local time.
                if (m_cashData.LastTimeSync == DateTime.MinValue)
                {
                    return $"{AppResource.SettingsSyncNop}";
                }
                else
                {
                    return $"{AppResource.SettingsSyncLastTime}: {m_cashData.LastTimeSync.ToLocalTime()}";
                }
            }
        }

        public string WebDavHostName
        {
            get { return CashData.WebDavHostName; }
            set 
            { 
                // A value that fails IsValidUrl is dropped: the stored host keeps its previous
                // value and no change notification is raised. An accepted value is only changed in
                // memory and is written by the next SaveData or toggle save.
                if (IsValidUrl(value))
                {
                    CashData.WebDavHostName = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<string> Languages { get; }
        public string SelectedLanguage
        {
            get { return Preferences.Get("language", "English"); }
        }

        public static bool IsValidUrl(string url)
        {
            // Null or empty counts as valid, so the host can be cleared.
            if (string.IsNullOrEmpty(url)) return true;
            string urlPattern = @"^(http|https)://([\w-]+(\.[\w-]+)+)([\w.,@?^=%:/~+#-]*[\w@?^=%/~+#-])?$";
            return Regex.IsMatch(url, urlPattern);
        }

        public VaultKeyService VaultKeyService
        {
            // CreateSharedVaultKeyService is called on every read, so IsEnablePIN copies the
            // result into a local and runs both checks against one instance.
            get { return CreateSharedVaultKeyService(); }
        }

        public bool IsBlockExitPage { get; set; }

        /// <summary>
        /// Starts as NotAvailable with empty browser lists, so the autofill section stays hidden
        /// until RefreshAutofillSetupAsync has run.
        /// </summary>
        private AutofillSetupResult m_autofillSetup =
            new AutofillSetupResult(AutofillSetupStatus.NotAvailable, new string[0], new string[0]);
        private string m_autofillSetupText = string.Empty;

        public SettingsViewModel(bool bBlockExitPage) : base()
        {
            IsBlockExitPage = bBlockExitPage;
            Languages = new ObservableCollection<string>
            {
                AppResource.LanguageEn,
                AppResource.LanguageRu,
                AppResource.LanguageChineSimple,
                AppResource.LanguageChineTradic
            };

            // Any exception while loading settings closes the application. The return leaves this
            // instance only partly built, with m_cashData unset.
            try
            {
                InitData();
            }
            catch (Exception)
            {
                CloseApplicationBase.CloseApplication();
                return;
            }
        }

        public void InitData()
        {
            m_cashData = DataStore.GetSettingsData();

            // After a reload, the subscription button text is notified so that a bound button
            // recomputes it.
            OnPropertyChanged("SubscriptionButtonText");
        }

        public async Task<bool> SaveData()
        {
            // Returns true once the awaited write completes; this method has no path that returns
            // false.
            await TrackPendingWrite(DataStore.SaveSettingsDataAsync(m_cashData));
            return true;
            
        }

        public bool IsEnableMasterDB()
        {
            return DataStore.IsEnableMasterDB();
        }

        public bool IsExistsPIN()
        {
            return m_cashData.IsExistsPIN();
        }

        public bool IsEnablePIN()
        {
            VaultKeyService keys = VaultKeyService;
            bool bVaultInitialized = keys.IsVaultInitialized();
            // Short-circuits, so IsPinConfigured is only asked of an initialized vault. The final
            // answer also depends on the stored IsEnabledPIN flag and comes from
            // PinToggleStateResolver.
            bool bHasPinValue = bVaultInitialized && keys.IsPinConfigured();
            return PinToggleStateResolver.ResolveIsPinEnabled(bVaultInitialized, bHasPinValue, m_cashData.IsEnabledPIN);
        }

        public bool IsEnableFinger()
        {
            return m_cashData.IsEnabledFinger;
        }

        public bool IsAutoSync()
        {
            return m_cashData.IsAutoSync;
        }

        public bool IsNewYearMoodEnabled()
        {
            // Kept in Preferences rather than SettingsData, so SaveData never writes it. It reads
            // as true until it is first set.
            return Preferences.Default.Get("IsNewYearMoodEnabled", true);
        }


        public async Task SetEnabledPIN(bool enable)
        {
            // Saves only on a real change, so a toggle that reports its current state again causes
            // no write.
            if (m_cashData.IsEnabledPIN != enable)
            {
                m_cashData.IsEnabledPIN = enable;
                await TrackPendingWrite(DataStore.SaveSettingsDataAsync(m_cashData));
            }
        }

        public async Task SetEnabledFinger(bool enable)
        {
            if (m_cashData.IsEnabledFinger != enable)
            {
                m_cashData.IsEnabledFinger = enable;
                await TrackPendingWrite(DataStore.SaveSettingsDataAsync(m_cashData));
            }
        }

        public async Task SetAutoSync(bool enable)
        {
            if (m_cashData.IsAutoSync != enable)
            {
                m_cashData.IsAutoSync = enable;
                await TrackPendingWrite(DataStore.SaveSettingsDataAsync(m_cashData));
            }
        }

        public void SetNewYearMoodEnabled(bool enable)
        {
            Preferences.Default.Set("IsNewYearMoodEnabled", enable);
        }

        public async Task SetLastTimeSync()
        {
            // Stored in UTC; StringLastTimeSync converts it to local time for display.
            m_cashData.LastTimeSync = DateTime.UtcNow;
            await TrackPendingWrite(DataStore.SaveSettingsDataAsync(m_cashData));
        }

        // ---------------------------------
        // Automatic fill of passwords
        // ---------------------------------
        public AutofillSetupResult AutofillSetup
        {
            get { return m_autofillSetup; }
        }

        public bool IsAutofillSetupVisible
        {
            // True for every status except NotAvailable.
            get { return m_autofillSetup.Status != AutofillSetupStatus.NotAvailable; }
        }

        public string AutofillSetupText
        {
            get { return m_autofillSetupText; }
        }

        public bool IsAutofillSetupWarning
        {
            get
            {
                return m_autofillSetup.Status == AutofillSetupStatus.ServiceNotSelected ||
                    m_autofillSetup.Status == AutofillSetupStatus.BrowserNotConfigured;
            }
        }

        public bool IsAutofillSetupOk
        {
            // Warning and OK are exclusive, and both are false when the section is hidden. That
            // leaves BrowserStateUnknown and AllEnabled as the OK states.
            get { return !IsAutofillSetupWarning && IsAutofillSetupVisible; }
        }

        public bool IsSelectAutofillServiceVisible
        {
            // The select-service button shows only while no autofill service is chosen.
            get { return m_autofillSetup.Status == AutofillSetupStatus.ServiceNotSelected; }
        }

        public bool IsBrowserAutofillSettingsVisible
        {
            get
            {
                // Also shows under AllEnabled or BrowserStateUnknown when some browsers could not
                // be checked, so the user can open their settings.
                return m_autofillSetup.Status == AutofillSetupStatus.BrowserNotConfigured ||
                    m_autofillSetup.UnverifiedBrowsers.Count > 0;
            }
        }

        public string SelectAutofillServiceButtonText
        {
            get { return Res("SettingsAutofillSelectService", "Select"); }
        }

        public string BrowserAutofillSettingsButtonText
        {
            get { return Res("SettingsAutofillOpenBrowserSettings", "Open"); }
        }

        public Command SelectAutofillServiceCommand
        {
            get
            {
                // Opens the system autofill-service settings; the command is built on the first
                // read and reused afterwards.
                return m_selectAutofillServiceCommand ?? (m_selectAutofillServiceCommand = new Command(() =>
                {
                    AutofillInfo.OpenAutofillSettings();
                }));
            }
        }

        public Command OpenBrowserAutofillSettingsCommand
        {
            get
            {
                // The async lambda awaits the browser-settings flow, which may show a dialog
                // through ConfirmAsync.
                return m_openBrowserAutofillSettingsCommand ?? (m_openBrowserAutofillSettingsCommand = new Command(async () =>
                {
                    await OpenBrowserAutofillSettingsAsync();
                }));
            }
        }

        /// <summary>
        /// As used below, the arguments are title, message, accept label and cancel label, and a
        /// true result counts as accepting. While it is null, no dialog is shown.
        /// </summary>
        public Func<string, string, string, string, Task<bool>>? ConfirmAsync { get; set; }

        /// <summary>
        /// Runs the checks in order: no autofill support means no service, and no selected service
        /// means browser statuses are not queried. Any exception collapses to NotAvailable, which
        /// hides the whole autofill block instead of showing a wrong state.
        /// </summary>
        public async Task RefreshAutofillSetupAsync()
        {
            AutofillSetupResult setup;
            try
            {
                bool isAvailable = AutofillInfo.SupportsAutofillService() && Features.IsAvailableAutofill();
                bool isServiceSelected = isAvailable && AutofillInfo.AutofillServiceEnabled();
                // When no service is selected, browsers are not queried and an empty list is
                // passed on.
                IReadOnlyList<BrowserAutofillStatus> browserStatuses = isServiceSelected
                    ? await AutofillInfo.GetBrowserAutofillStatusesAsync()
                    : new BrowserAutofillStatus[0];
                setup = AutofillSetupDecision.Determine(isAvailable, isServiceSelected, browserStatuses);
            }
            catch (Exception)
            {
                setup = new AutofillSetupResult(AutofillSetupStatus.NotAvailable, new string[0], new string[0]);
            }

            // The result, success or fallback, is stored together with its text before any
            // notification, so every property raised below reads the same setup.
            m_autofillSetup = setup;
            m_autofillSetupText = BuildAutofillSetupText(setup);
            OnPropertyChanged("AutofillSetup");
            OnPropertyChanged("IsAutofillSetupVisible");
            OnPropertyChanged("AutofillSetupText");
            OnPropertyChanged("IsAutofillSetupWarning");
            OnPropertyChanged("IsAutofillSetupOk");
            OnPropertyChanged("IsSelectAutofillServiceVisible");
            OnPropertyChanged("IsBrowserAutofillSettingsVisible");
        }

        private async Task OpenBrowserAutofillSettingsAsync()
        {
            // Target may be null. Opening the browser's own autofill settings is tried first, and
            // if that succeeds no dialog is shown.
            string? target = AutofillSetupDecision.GetTargetPackage(m_autofillSetup);
            if (AutofillInfo.OpenBrowserAutofillSettings(target))
            {
                return;
            }

            // Without a target package, a generic browser word from resources goes into the hint
            // instead of a browser label.
            string browserLabel = target != null ? AutofillInfo.GetBrowserLabel(target) : Res("SettingsAutofillBrowserGeneric", "the browser");
            string message = string.Format(
                Res("SettingsAutofillBrowserManualHint", "Open {0} → Settings → Autofill services and choose “Autofill using another service” so that {1} can fill in passwords. Then restart the browser."),
                browserLabel,
                AutofillInfo.GetAppName());

            if (ConfirmAsync == null)
            {
                return;
            }

            // With no target there is nothing to launch, so only an OK dialog is shown. With a
            // target, accepting the dialog launches that browser.
            if (target == null)
            {
                await ConfirmAsync(Res("SettingsAutofillBrowserSettings", "Browser settings"), message, AppResource.OK, string.Empty);
            }
            else if (await ConfirmAsync(Res("SettingsAutofillBrowserSettings", "Browser settings"), message, Res("SettingsAutofillOpenBrowser", "Open browser"), AppResource.Cancel))
            {
                AutofillInfo.LaunchBrowser(target);
            }
        }

        /// <summary>
        /// Picks one message per status and inserts the app name. For example, BrowserNotConfigured
        /// with two disabled packages puts their labels, joined as "A, B", in {0} and the app name
        /// in {1}.
        /// </summary>
        private static string BuildAutofillSetupText(AutofillSetupResult result)
        {
            string appName = AutofillInfo.GetAppName();
            string text;
            switch (result.Status)
            {
                case AutofillSetupStatus.ServiceNotSelected:
                    text = string.Format(Res("SettingsAutofillStatusServiceNotSelected", "{0} is not selected as the system autofill service."), appName);
                    break;
                case AutofillSetupStatus.BrowserNotConfigured:
                    text = string.Format(
                        Res("SettingsAutofillStatusBrowserDisabled", "{0} uses its own autofill, so {1} is not offered. In the browser settings choose “Autofill using another service”, then restart the browser."),
                        JoinBrowserLabels(result.DisabledBrowsers),
                        appName);
                    break;
                case AutofillSetupStatus.AllEnabled:
                    text = string.Format(Res("SettingsAutofillStatusAllEnabled", "✓ {0} autofill in browsers is active"), appName);
                    break;
                case AutofillSetupStatus.BrowserStateUnknown:
                    text = string.Format(Res("SettingsAutofillStatusServiceEnabled", "✓ {0} is selected as the autofill service"), appName);
                    break;
                default:
                    // Reached for NotAvailable, the hidden state, which gets no text.
                    text = string.Empty;
                    break;
            }

            // Unverified browsers are appended under any visible status, even AllEnabled, so the
            // user still sees which browsers could not be checked. Under NotAvailable the section
            // is hidden, so nothing is appended.
            if (result.UnverifiedBrowsers.Count > 0 && result.Status != AutofillSetupStatus.NotAvailable)
            {
                text += Environment.NewLine
                    + string.Format(
                        Res("SettingsAutofillStatusBrowserUnverified", "Could not check {0}: make sure it allows autofill with {1}."),
                        JoinBrowserLabels(result.UnverifiedBrowsers),
                        appName);
            }

            return text;
        }

        private static string JoinBrowserLabels(IEnumerable<string> packages)
        {
            // Maps each package to its display label and joins them with a comma and space; an
            // empty list gives an empty string.
            return string.Join(", ", packages.Select(AutofillInfo.GetBrowserLabel));
        }

        private static string Res(string key, string fallback)
        {
            // Looks up the key in the current resource culture. A missing key returns null, and
            // the English fallback is used.
            return AppResource.ResourceManager.GetString(key, AppResource.Culture) ?? fallback;
        }

        public string SubscriptionButtonText
        {
            get
            {
                // Checked in order: with no active subscription the first text is used; with an
                // active but not yet checked subscription the second; otherwise the third.
                if (!HasActiveSubscription())
                {
                    return AppResource.SettingsSubscribeText2;
                }

                if (!Subscriptions.Subscriptions.Instance.IsSubscriptionChecked)
                {
                    return AppResource.SettingsSubscribeText3;
                }

                return AppResource.SettingsSubscribeText1;
            }
        }

        public bool HasActiveSubscription()
        {
            // Reads the shared Subscriptions instance on each call, so the button text follows its
            // current state.
            return Subscriptions.Subscriptions.Instance.IsSubscriptionActive();
        }

    }
}
