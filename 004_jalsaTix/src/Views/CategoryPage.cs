using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Resources;
using jalsaTix.Services.Forms;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.TBankPayment;
using jalsaTix.Subscriptions;
using jalsaTix.ViewModels;
using jalsaTix.Views.Popups;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Windows;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib;
using jalsaTix.Services.Vault;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.Views;

/// <summary>
/// Page containing a list of item categories with authentication status and subscription information.
/// </summary>
public partial class CategoryPage : ContentPage, ISubscriptionPage, IAuthButtonHost, IFormPresenter, IPostLoginSyncHost
{
    public static event EventHandler? UpdateListCategories;
    private readonly SemaphoreSlim _postLoginSyncLock = new(1, 1);
    private CategoryViewModel m_viewModel = null!;

    // Флаг, указывающий на необходимость обновить категории после получения подписки
    private bool m_updateAfterSubscriptionCheck = false;
    private bool m_bLockSelectItem = false;

    ShowedPage m_showedPage;
    private SnowflakeAnimationService? _snowflakeService;
    private bool _snowflakesTouchedOnce = false;
    private AuthButtonController? _authController;
    public AuthButtonController AuthController => _authController!;
    /// <summary>
    /// Initializes a new instance of the <see cref="CategoryPage"/> class and loads the data.
    /// </summary>
    public CategoryPage(ShowedPage showedPage)
    {
        m_showedPage = showedPage;
        try
        {
            // Hide NavigationBar to remove header artifacts on iOS/Mac Catalyst
            NavigationPage.SetHasNavigationBar(this, false);
            Loaded += CategoryPage_Loaded;
            
            InitializeComponent();
            
            _authController = new AuthButtonController(this, nameof(CategoryPage), SetAuthLoading, UpdateAuthButtonUi);

            BindingContext = m_viewModel = new CategoryViewModel();
            m_viewModel.ExecuteResultEvent += ResultLoadItemsCommand;

            CategoryGridPane.NotifyUserInteractedAsync = OnCategoryGridUserInteractedAsync;
            CategoryGridPane.RequestSubscriptionPanelCollapseAsync = SubscriptionPanelRoll;
            CategoryGridPane.CategoryOpenRequested += OnCategoryOpenRequested;
            CategoryGridPane.CategoryEditRequested += OnCategoryEditRequested;
            CategoryGridPane.CategoryDeleteRequested += OnCategoryDeleteRequested;
            CategoryGridPane.AddCategoryRequested += OnAddCategoryRequested;

            SectionSheet.Host = this;
            SectionSheet.DeleteRequested += OnCategoryDeleteRequested;

            Subscriptions.Subscriptions.Instance.EventSubscriptionSuccess += OnEventSubscriptionSuccess;
            Subscriptions.Subscriptions.UpdateSubscription += Subscriptions_UpdateSubscription;

            AttachWindowsFileDrop();
        }
        catch (Exception)
        {

        }
    }

    private void CategoryPage_Loaded(object? sender, EventArgs e)
    {
        // Unsubscribes before doing anything so the launch sync is queued only for the first
        // Loaded; a page that is reloaded into a new window will not start a second launch sync.
        Loaded -= CategoryPage_Loaded;

        // Fire-and-forget on a pool thread keeps Loaded from waiting on the network; any exception
        // is caught and traced inside RunPostLoginSyncAndRefreshAsync, so nothing escapes to the
        // unobserved task.
        _ = Task.Run(async () => await RunPostLoginSyncAndRefreshAsync(isAppLaunch: true));
    }

    /// <summary>
    /// Runs the login-only post-Google/VK/email-login sync workflow once per page instance.
    /// Subscription, merge, then auto-sync when enabled. Call only from the app-launch path.
    /// </summary>
    public async Task RunPostLoginSyncAndRefreshAsync(bool isAppLaunch = false)
    {
        // Serializes overlapping calls so two subscription checks and merges never run at the same
        // time; a second caller waits for the first to finish instead of being skipped.
        await _postLoginSyncLock.WaitAsync();
        try
        {
            // A false result ends the workflow before auto-sync, so a failed or cancelled
            // subscription step never leads to an upload.
            if (!await PostLoginSubscriptionSync.RunAsync(
                this,
                _authController!,
                isAppLaunch,
                () =>
                {
                    // The billing handlers are attached through this callback so they are in place
                    // before the subscription check can raise its events; both handlers detach
                    // themselves on their first call.
                    Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
                    Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
                }))
            {
                return;
            }

            // Checking the subscription triggers an unconditional merge that downloads the cloud DB.
            // Auto-sync only performs its normal merge + upload when the setting is enabled.
            if (m_viewModel.DataStore.GetSettingsData().IsAutoSync)
            {
                // OnSync shows a popup, so it has to start on the main thread; the sync work
                // itself is pushed back to the pool inside OnSync.
                await MainThread.InvokeOnMainThreadAsync(async () => await OnSync());
            }
        }
        catch (Exception exception)
        {
            Trace.WriteLine($"[CategoryPage] Error in RunPostLoginSyncAndRefreshAsync: {exception.Message}");
        }
        finally
        {
            // Released in finally so a thrown error or the early return never leaves the lock held
            // and blocks later calls.
            _postLoginSyncLock.Release();
        }
    }

    /// <summary>
    /// Runs after each load command; it replays one load that was deferred by
    /// Subscriptions_UpdateSubscription while the view model was busy.
    /// </summary>
    private void ResultLoadItemsCommand()
    {
        // The busy check keeps this from starting a load on top of one that is still running; the
        // flag stays set and is tried again on the next result.
        if (m_updateAfterSubscriptionCheck && !m_viewModel.IsBusy)
        {
            // Cleared before Execute so that the result of the replayed load does not trigger yet
            // another load.
            m_updateAfterSubscriptionCheck = false;
            m_viewModel.LoadItemsCommand.Execute(null);
        }
    }
    /// <summary>
    /// Performs actions when the page appears:
    /// - Refreshes the auth status and user info button.
    /// - Updates the current subscription status text.
    /// - Loads categories if the list is empty.
    /// - Shows the onboarding screen or review request when appropriate.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Attached on every appearance and detached in OnDisappearing, so the no-internet popup is
        // only raised while this page is on screen.
        Subscriptions.Subscriptions.Instance.EventSubscriptionDisabledNoInternet += OnEventSubscriptionDisabledNoInternet;
        AnalyticsService.TrackCategoryPage();
        // Releases the lock that ShowItemsPage set before navigating away, so categories can be
        // opened again after returning.
        m_bLockSelectItem = false;
        // Обновляем состояние свайпов при возвращении на страницу
        CategoryGridPane.ResetSwipeState();

        // Goldenrod marks an active subscription; the same colour rule is used in
        // Subscriptions_UpdateSubscription and UpdateAuthButtonUi.
        lblJalsaTix.TextColor = Subscriptions.Subscriptions.Instance.IsSubscriptionActive() ? Colors.Goldenrod : Colors.White;

        m_viewModel.SubscriptionNameChanged();
        InitializeSubscriptionPanelText();
        // Load items ONLY if the collection is truly empty (first launch or no data)
        if (m_viewModel.Categories.Count == 0 && !m_viewModel.IsBusy)
        {
            m_viewModel.LoadItemsCommand.Execute(null);
        }

        // Флаг, указывающий, что какой-то popup уже открыт.
        bool bAlreadySomethingOpen = false;

        // Opening discount cards takes priority over every popup below; the mode is reset to None
        // first so that coming back does not open the cards again.
        if (m_showedPage == ShowedPage.DiscountCards)
        {
            NavigationPage.SetHasNavigationBar(this, true);
            m_showedPage = ShowedPage.None;
            bAlreadySomethingOpen = true;
            await ShowItemsPage(App.CreateDiscountCardsCategory());
        }
        else if (((jalsaTix.App)Application.Current!).HasPendingAutofillSave)
        {
            NavigationPage.SetHasNavigationBar(this, true);
            bAlreadySomethingOpen = true;
            await ((jalsaTix.App)Application.Current!).TryOpenPendingAutofillSaveAsync(Navigation);
        }
        else
        {
            NavigationPage.SetHasNavigationBar(this, false);
        }

        // Проверяем, какие popups были уже открыты до входа на страницу.
        bAlreadySomethingOpen = HasShowedPopups() || bAlreadySomethingOpen;

        // The stored flag lets a no-internet notice raised while the page was hidden be shown on
        // the next appearance; the handler removes the flag once the popup is displayed.
        if (!bAlreadySomethingOpen && Preferences.Default.Get("ShowSubscriptionNoInternetPopup", false))
        {
            OnEventSubscriptionDisabledNoInternet(null, new EventArgs());
            bAlreadySomethingOpen = true;
        }
        // Special case: return from subscription page with NewYear mode chosen.
        else if (!bAlreadySomethingOpen && m_showedPage == ShowedPage.SubscriptionNewYearPage)
        {
            // Forced mode only matters for the price-increase reminder;
            // ShowSubscriptionReminderIfNeeded ignores bForce and still checks its own schedule.
            bAlreadySomethingOpen = ShowSubscriptionReminderIfNeeded(true);
            m_showedPage = ShowedPage.None;
        }
        else if (!bAlreadySomethingOpen && m_showedPage == ShowedPage.PriceIncreaseReminderPage)
        {
            bAlreadySomethingOpen = ShowPriceIncreaseReminderIfNeeded(true);
            m_showedPage = ShowedPage.None;
        }

        // Order of the fallbacks is onboarding, then store review, then subscription reminder,
        // then snow; each one runs only when none before it showed anything.
        if (!bAlreadySomethingOpen)
        {
            bAlreadySomethingOpen = ShowOnboardingIfNeeded();
        }

        // If we're not going to onboard — let's ask for a store review.
        if (!bAlreadySomethingOpen)
        {
            bAlreadySomethingOpen = CheckAndRequestStoreReview();
        }

        if (!bAlreadySomethingOpen)
        {
            bAlreadySomethingOpen = ShowSubscriptionReminderIfNeeded(false);
        }

        // Start snowflakes if needed
        if (!bAlreadySomethingOpen && !SnowflakeAnimationService.IsAllreadyStarted)
        {
            StartSnowflakesIfNeeded();
        }

        // A sign-in flow left in progress while the page was hidden would keep the spinner
        // running; it is cleared here before the button is refreshed.
        if (_authController!.IsAuthInProgress)
        {
            _authController.SetAuthButtonLoading(false);
        }

        // Refresh auth status (account-icon button + user info)
        _authController.UpdateAuthButtonAsync();

        ShowDebugInfo();
    }

	/// <summary>
	/// True while any of the listed popups or overlays is showing; used as the gate so that popups
	/// are never stacked on top of each other.
	/// </summary>
	bool HasShowedPopups()
	{
        return SubscriptionNoInternetPopup.IsVisible ||
            OnboardingPage.IsVisible ||
            WelcomeAuthPage.IsVisible ||
            PopupInfoSubscription.IsVisible ||
            PopupPriceIncreaseReminder.IsVisible ||
			NewYearSubscriptionPage.IsVisible ||
            PopupSubscriptionReminder.IsVisible ||
            AddCategorySubscriptionPopup.IsVisible;
	}

	/// <summary>
	/// Performs actions when the page is hidden.
	/// </summary>
	protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        // Removing a flag that indicates that the user has watched authorization.
        Preferences.Default.Set("IsAuthAlready", false);

        StopSnowflakes();

        // Скроллим панельку с подпиской, если открыта.
        await SubscriptionPanelRoll();

        // Снимаем подписки с события.
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
        Subscriptions.Subscriptions.Instance.EventSubscriptionDisabledNoInternet -= OnEventSubscriptionDisabledNoInternet;

    }

    /// <summary>
    /// Checks if snowflakes should be started and starts them if needed.
    /// </summary>
    private void StartSnowflakesIfNeeded()
    {
        // Check if new year mood is enabled
        bool isNewYearMoodEnabled = Preferences.Default.Get("IsNewYearMoodEnabled", true);
        // The mood setting defaults to on when it has never been stored.
        if (!isNewYearMoodEnabled)
        {
            return;
        }
        
        // Check if it's New Year period
        if (!SettingsPage.IsNewYearPeriod())
        {
            return;
        }

        // Check if user has already touched snowflakes once
        if (_snowflakesTouchedOnce)
        {
            return;
        }

        // Create snowflake service if not exists
        if (_snowflakeService == null)
        {
            // Created lazily and dropped in StopSnowflakes, so each restart gets a fresh service
            // bound to the same containers.
            _snowflakeService = new SnowflakeAnimationService(SnowflakeContainer, SnowMistOverlay);
        }

        // Start animation if not already running
        if (!_snowflakeService.IsRunning)
        {
            _snowflakeService.Start();
        }
    }

    /// <summary>
    /// Stops snowflake animation and marks that user has touched them.
    /// </summary>
    private void StopSnowflakes()
    {
        // Only a running animation counts as touched; calling this while snow is already stopped
        // changes nothing.
        if (_snowflakeService?.IsRunning == true)
        {
            _snowflakesTouchedOnce = true;
            _snowflakeService.StopGracefully();
            // The service is disposed and cleared right after the graceful stop is requested, so
            // the next start builds a new instance.
            _snowflakeService?.Dispose();
            _snowflakeService = null;
        }
    }

    /// <summary>
    /// Any touch on the grid both stops the snow for good and closes the subscription panel.
    /// </summary>
    private async Task OnCategoryGridUserInteractedAsync()
    {
        StopSnowflakes();
        await SubscriptionPanelRoll();
    }

    private async void OnCategoryOpenRequested(object? sender, Category category)
    {
        await ShowItemsPage(category);
    }

    private async void OnCategoryEditRequested(object? sender, Category category)
    {
        await SectionCommandService.EditAsync(
            category,
            this,
            this,
            FormOrigin.SectionSwipeEdit,
            ShowSubscriptionOfferAsync);
    }

    private async void OnCategoryDeleteRequested(object? sender, Category category)
    {
        await SectionCommandService.DeleteAsync(
            category,
            m_viewModel.DataStore,
            this,
            ShowSubscriptionOfferAsync);
    }

    private Task ShowSubscriptionOfferAsync()
    {
        return SubscriptionView.ShowSubscriptionOfferAsync(this);
    }

    private async void OnAddCategoryRequested(object? sender, EventArgs e)
    {
        await AddCategoryAsync();
    }

    internal async Task AddCategoryAsync()
    {
        StopSnowflakes();
        await SubscriptionPanelRoll();
        await SectionCommandService.AddAsync(
            this,
            this,
            FormOrigin.AddSectionStrip,
            ShowAddCategorySubscriptionOfferAsync);
    }

    private Task ShowAddCategorySubscriptionOfferAsync()
    {
        if (!AddCategorySubscriptionPopup.IsVisible)
        {
            AddCategorySubscriptionPopup popup = new();
            popup.GoToSubscriptionClicked += OnSelectSubscriptionPopup;
            this.ShowPopup(popup);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only category add and edit forms are shown by this page; any other form kind is ignored.
    /// </summary>
    void IFormPresenter.Present(FormSession session)
    {
        if (session.Kind is not (FormKind.EditSection or FormKind.NewSection))
        {
            return;
        }

        // An existing view model is reused; a new edit works on a clone, so changes made in the
        // sheet do not touch the listed category until it is saved.
        session.ViewModel ??= session.Kind == FormKind.EditSection && session.Section is { } section
            ? new CategoryDetailViewModel((Category)section.Clone())
            : new CategoryDetailViewModel();

        CategoryDetailViewModel viewModel = (CategoryDetailViewModel)session.ViewModel;
        ApplySectionSheetMetrics(session);
        SectionSheet.Show(viewModel);
    }

    void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
    {
        if (session.Kind is not (FormKind.EditSection or FormKind.NewSection))
        {
            return;
        }

        SectionSheet.Hide();
    }

    void IFormPresenter.FlushPendingInput(FormSession session)
    {
    }

    void IFormPresenter.FocusFirstField(FormSession session)
    {
        if (session.Kind is FormKind.EditSection or FormKind.NewSection)
        {
            SectionSheet.FocusFirstField();
        }
    }

    Task IFormPresenter.RevealAfterSaveAsync(FormSession session, FormSaveResult result)
    {
        return RevealCompactSectionSavedAsync(session, result);
    }

    void IFormPresenter.RestoreFocusToOrigin(FormSession session)
    {
    }

    private void ApplySectionSheetMetrics(FormSession session)
    {
        // Every Android device is treated as compact, whatever its screen size.
        bool isCompactAndroid = DeviceInfo.Platform == DevicePlatform.Android;
        FormMetrics metrics = FormMetricsDecision.Resolve(
            session.Kind,
            FormHostKind.CompactPage,
            ContentPaneCount.Single,
            true,
            isCompactAndroid,
            0);
        SectionSheet.ApplyMetrics(metrics);
    }

    private async Task RevealCompactSectionSavedAsync(FormSession session, FormSaveResult result)
    {
        // A save with no GUID has nothing to reveal, so the list is not reloaded.
        string? savedGuid = result.SavedGuid;
        if (savedGuid == null)
        {
            return;
        }

        // Reloads before looking up the saved GUID so a newly added category is in the list; if it
        // still is not found, nothing is revealed.
        await m_viewModel.ReloadAsync();
        Category? saved = m_viewModel.Categories.FirstOrDefault(c => c.GUID == savedGuid);
        if (saved == null)
        {
            return;
        }

        // A new category opens straight into its items page, while an edited one is only scrolled
        // into view.
        if (session.Kind == FormKind.NewSection)
        {
            await ShowItemsPage(saved);
        }
        else
        {
            CategoryGridPane.ScrollToCategory(saved);
        }
    }

    private async void OnSelectSubscriptionPopup(object? sender, EventArgs e)
    {
        await this.ClosePopupAsync();
        // These handlers are attached before the check so its result reaches this page; each
        // handler detaches both on its first call.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
        await SubscriptionView.CheckAndShowSubscription(this);
    }

    /// <summary>
    /// Handles selection of a category from the grid and navigates to the items page.
    /// Opens premium categories through <see cref="ShowSubscriptionOfferAsync"/>.
    /// </summary>
    /// <param name="item">The selected category.</param>
    private async Task ShowItemsPage(Category item)
    {
        // Blocks double taps from pushing the items page twice; the lock is cleared in OnAppearing
        // when the user comes back.
        if (m_bLockSelectItem || item == null)
        {
            return;
        }

        // Locked categories open the subscription offer and do not set the lock, so other
        // categories can still be opened.
        if (item.IsLocked)
        {
            await ShowSubscriptionOfferAsync();
            return;
        }

        m_bLockSelectItem = true;
        await Navigation.PushAsync(new ItemsPage(item), false);
        AnalyticsService.TrackItemsPage(item.Name);
    }

    /// <summary>
    /// Executes a global data synchronization process and shows progress popups.
    /// </summary>
    private async Task OnSync()
    {
        PopupProccessing popup = new PopupProccessing();
        this.ShowPopup(popup);
        bool bResult = false;

        try
        {
            AnalyticsService.TrackSyncStarted("webdav");
            
            // Perform synchronization on a background thread to avoid UI freeze
            bResult = await Task.Run(async () => 
            {
                return await m_viewModel.SyncDBAsync();
            });
            
            if (bResult)
            {
                AnalyticsService.TrackSyncSuccess("webdav");
            }
            else
            {
                AnalyticsService.TrackSyncFailure("webdav", "sync_failed");
            }
        }
        catch (Exception ex)
        {
            // The exception is only tracked; bResult stays false, so the popup still shows the
            // error result.
            AnalyticsService.TrackSyncFailure("webdav", ex.Message);
        }
        finally
        {
            // Closing the popup after completing the synchronization.
            await this.Dispatcher.DispatchAsync(() =>
            {
                popup.SetResult(bResult ? PopupProccessing.ResultType.SuccessAutoSync : PopupProccessing.ResultType.FailedAutoSync);
            });

            // Raised even after a failure so that any listener reloads whatever part of the merge
            // was applied.
            UpdateListCategories?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Handles a click to start a subscription.
    /// </summary>
    private async void OnSubscriptionClicked(object? sender, TappedEventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
        await SubscriptionView.CheckAndShowSubscription(this, true);
    }

    /// <summary>
    /// Handles an event of successful purchase or restoration of a subscription.
    /// </summary>
    private async void OnEventSubscriptionSuccess(object? sender, EventArgs e)
    {
        ShowDebugInfo();

        //Keep previously purchased and non-consumed promo subscriptions in sync with personal purchases
        _ = new SubscriptionSyncService().SyncAsync();

        // If this event occurs on the CurrentSubscriptionPage,
        // it probably means that the user has purchased or restored a subscription.
        if (!CurrentSubscriptionPage.IsVisiblePage)
        {
            await Navigation.PushModalAsync(new CurrentSubscriptionPage(), false);
        }
    }

    /// <summary>
    /// Handles an error event for checking or purchasing a subscription.
    /// </summary>
    private async void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        // Снимаем подписки с события.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;

        // On error the automatic subscription sync is unregistered as well as the handlers.
        SubscriptionSyncService.UnregisterAutoSync();

        ShowDebugInfo();
    }

    /// <summary>
    /// Event processing of successful BillingClient initialization for RuStore.
    /// </summary>
    private void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        // Снимаем подписки с события.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;

        ShowDebugInfo();
    }

    /// <summary>
    /// Handling the event of absence of Internet.
    /// </summary>
    private void OnEventSubscriptionDisabledNoInternet(object? sender, EventArgs e)
    {

        // Shown only when no other popup is up; otherwise the stored flag is kept and the popup is
        // retried on a later appearance.
        if (!HasShowedPopups())
        {
            // Removing the flag before showing makes the notice appear once per recorded offline
            // event.
            Preferences.Default.Remove("ShowSubscriptionNoInternetPopup");
            var popup = new SubscriptionNoInternetPopup();
            popup.OnCheckSubscription += async (s, a) =>
            {
                await popup.CloseAsync();

                Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
                Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
                await SubscriptionView.CheckAndShowSubscription(this);
            };
            this.ShowPopup(popup);
        }
    }

    /// <summary>
    /// Updates the status display of the subscription title
    /// and the information displayed, as well as requests the categories again if necessary.
    /// </summary>
    private void Subscriptions_UpdateSubscription(object? sender, EventArgs e)
    {
        lblJalsaTix.TextColor = Subscriptions.Subscriptions.Instance.IsSubscriptionActive() ? Colors.Goldenrod : Colors.White;
        if (Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
            AnalyticsService.TrackEvent("Subscription_status_active");
        // Обновляем информацию
        InitializeSubscriptionPanelText();

        // Если флаг не выставлен, то проставим его. Сделаем это только один раз, чтобы не перегружать категории.
        if (!m_updateAfterSubscriptionCheck)
        {
            // Если подгрузка информации не выполняется, то загружаем информацию, иначе в первом условии загрузка и произойдет.
            if (!m_viewModel.IsBusy)
            {
                m_viewModel.LoadItemsCommand.Execute(null);
            }
            else
            {
                m_updateAfterSubscriptionCheck = true;
            }
        }
        
        ShowDebugInfo();
    }

    /// <summary>
    /// Records the first launch date and checks how long the app has been installed;
    /// no store review is requested.
    /// </summary>
    private bool CheckAndRequestStoreReview()
    {
        DateTime firstLaunch = Preferences.Default.Get("FirstLaunchDate", DateTime.MinValue);
        // The first time this runs it only records the date, in UTC.
        if (firstLaunch == DateTime.MinValue)
        {
            Preferences.Default.Set("FirstLaunchDate", DateTime.UtcNow);
            return false;
        }

        // Example: installed 3 days ago, so 3 < 5 and the method returns early.
        if ((DateTime.UtcNow - firstLaunch).TotalDays < 5)
        {
            return false;
        }

        DateTime lastReview =  Preferences.Default.Get("LastReviewDate", DateTime.MinValue);
        double daysSinceLastReview = (DateTime.UtcNow - lastReview).TotalDays;

        return false;
    }

    /// <summary>
    /// Checks whether the price increase reminder should be shown and shows it.
    /// </summary>
    public bool ShowPriceIncreaseReminderIfNeeded(bool bForce)
    {
        // An already visible reminder counts as shown, so the caller treats the slot as taken and
        // does not open anything else.
        if (NewYearSubscriptionPage.IsVisible || PopupSubscriptionReminder.IsVisible || PopupPriceIncreaseReminder.IsVisible)
        {
            return true;
        }

        // bForce skips the schedule check, which is used when the user comes back from the
        // price-increase page.
        if (bForce || PopupPriceIncreaseReminder.ShouldShowReminder())
        {
            var popup = new PopupPriceIncreaseReminder();
            popup.ViewAllPlansClicked += OnSelectSubscriptionPopup;
            popup.RemindLaterClicked += OnPriceIncreaseReminderRemindLaterClicked;
            this.ShowPopup(popup);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks whether the subscription reminder should be shown and, if so, shows it.
    /// </summary>
    /// <returns><see langword="true"/> if the popup was shown, otherwise <see langword="false"/>.</returns>
    public bool ShowSubscriptionReminderIfNeeded(bool bForce)
    {
        // If the popups are already open, then we return this in the known state.
        if (NewYearSubscriptionPage.IsVisible || PopupSubscriptionReminder.IsVisible || PopupPriceIncreaseReminder.IsVisible)
        {
            return true;
        }

        if (PopupSubscriptionReminder.ShouldShowReminder() && !PopupSubscriptionReminder.IsVisible)
        {
            PopupSubscriptionReminder popup = new PopupSubscriptionReminder();

            popup.ViewAllPlansClicked += OnSelectSubscriptionPopup;
            popup.RemindLaterClicked += OnSubscriptionReminderRemindLaterClicked;
            this.ShowPopup(popup);
            return true;
        }

        return false;
    }

    private void OnPriceIncreaseReminderRemindLaterClicked(object? sender, EventArgs e)
    {
    }

    private void OnNewYearSubscriptionRemindLaterClicked(object? sender, EventArgs e)
    {
    }
  
    private void OnSubscriptionReminderRemindLaterClicked(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Roll panel with subscription
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnViewPanelSubscriptionButton(object? sender, TappedEventArgs e)
    {
        // The flag flips before the animation; SubscriptionPanelRoll reads it to decide whether
        // there is a panel to close.
        m_viewModel.IsSubscriptionPanelExpanded = !m_viewModel.IsSubscriptionPanelExpanded;
        
        var subscriptionInfoPanel = this.FindByName<Grid>("SubscriptionInfoPanel");
        var lblSubscription = this.FindByName<Label>("LabelSubscription");
        
        if (subscriptionInfoPanel != null)
        {
            if (m_viewModel.IsSubscriptionPanelExpanded)
            {
                // Align panel to subscription label
                if (lblSubscription != null && lblSubscription.Parent is Grid grid && grid.Parent is Border border)
                {
                    // VisualElement.Bounds.Y is relative to the direct Parent coordinate space (Grid).
                    // The Grid starts at border.Y + padding(0).
                    // So the Bottom of Border relative to the Grid is (border.Y + border.Height) - (border.Y + 0) = border.Height.
                    double topMargin = border.Y + border.Height;
                    subscriptionInfoPanel.Margin = new Thickness(0, topMargin, 0, 0);
                }

                subscriptionInfoPanel.IsVisible = true;
                subscriptionInfoPanel.InputTransparent = false; // Allow interaction with the panel
                await subscriptionInfoPanel.FadeTo(1, 300, Easing.CubicOut);
                // The grid is blocked only after the fade-in ends, so it briefly takes taps while
                // the panel appears.
                CategoryGridPane.SetListInputTransparent(true); // Block grid interaction
                AnalyticsService.TrackEvent("subscription_view_panel_shown");
            }
            else
            {
                await subscriptionInfoPanel.FadeTo(0, 250, Easing.CubicIn);
                subscriptionInfoPanel.IsVisible = false;
                subscriptionInfoPanel.InputTransparent = true;
                CategoryGridPane.SetListInputTransparent(false); // Restore grid interaction
            }
        }
    }

    /// <summary>
    /// Closes the floating subscription panel by tapping the overlay background.
    /// </summary>
    private async void OnSubscriptionOverlayBackgroundTapped(object? sender, TappedEventArgs e)
    {
        await SubscriptionPanelRoll();
    }

    /// <summary>
    /// Handles subscribe action from floating subscription panel.
    /// </summary>
    private async void OnSubscribeFromPanelClicked(object? sender, TappedEventArgs e)
    {
        await SubscriptionPanelRoll();
        AnalyticsService.TrackEvent("subscribe_panel_clicked");
        string subId = Subscriptions.Subscriptions.Instance.GetPromoSubscriptionId();
        // Promo IDs that contain this marker go through the card payment flow; all others use the
        // store purchase.
        bool bIsTbankRecurring = subId.Contains("_talvetec_", StringComparison.OrdinalIgnoreCase);
        if (bIsTbankRecurring)
        {
            await TBankPaymentHelper.StartTBankSubscriptionAsync(Navigation, subId, this);
        }
        else
        {
            Subscriptions.Subscriptions.Instance.PurchaseProduct(subId, this);
        }
    }

    /// <summary>
    /// Force rolling panel subscription
    /// </summary>
    /// <returns></returns>
    private async Task SubscriptionPanelRoll()
    {
        // Does nothing while the panel is closed, so it can be called on every grid touch or page
        // hide.
        if (m_viewModel.IsSubscriptionPanelExpanded)
        {
            m_viewModel.IsSubscriptionPanelExpanded = false;
            var subscriptionInfoPanel = this.FindByName<Grid>("SubscriptionInfoPanel");
            if (subscriptionInfoPanel != null)
            {
                await subscriptionInfoPanel.FadeTo(0, 250, Easing.CubicIn);
                subscriptionInfoPanel.IsVisible = false;
                subscriptionInfoPanel.InputTransparent = true;
            }
            // Input is handed back to the grid even when the panel element is not found.
            CategoryGridPane.SetListInputTransparent(false);
        }
    }

    private void InitializeSubscriptionPanelText()
    {
    }

    /// <summary>
    /// Checks whether the onboarding subscription panel should be shown, and if so, shows it.
    /// </summary>
    /// <returns><see langword="true"/> if the popup was shown, otherwise <see langword="false"/>.</returns>
    private bool ShowOnboardingIfNeeded()
    {
        if (OnboardingPage.IsVisible)
        {
            return true;
        }

        // True only the first time ever, because CheckSeenOnboarding writes the date the first
        // time it reads an empty value.
        if (CheckSeenOnboarding())
        {
            var onboardingPage = new OnboardingPage();
            // The onboarding page listens to subscription updates only while it is open; the
            // handler is removed when it closes.
            Subscriptions.Subscriptions.UpdateSubscription += onboardingPage.OnUpdateSubscription;
            onboardingPage.OnClosed += (s, e) =>
            {
                Subscriptions.Subscriptions.UpdateSubscription -= onboardingPage.OnUpdateSubscription;
                // Snow is started when onboarding closes, because the onboarding had kept it from
                // starting in OnAppearing.
                StartSnowflakesIfNeeded();
            };
            // Not awaited, so OnAppearing goes on while the modal is being pushed; the true result
            // stops any further popups.
            Navigation.PushModalAsync(onboardingPage, false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks whether the onboarding subscription page has been viewed earlier. If not, marks the first run date in preferences.
    /// </summary>
    /// <returns><see langword="true"/> the first time it is detected, <see langword="false"/> otherwise.</returns>
    private bool CheckSeenOnboarding()
    {
        DateTime dateFirstLaunch = Preferences.Default.Get("SeenOnboardingDate", DateTime.MinValue);
        if (dateFirstLaunch == DateTime.MinValue)
        {
            // Local time is stored here, while the review date above uses UTC.
            Preferences.Default.Set("SeenOnboardingDate", DateTime.Now);
            return true;
        }

        return false;
    }

    private async void ShowDebugInfo()
    {
        // Debug panel disabled in production
    }

    /// <summary>
    /// Handles click on the authentication button (to show menu in top right corner).
    /// Logic is shared with <see cref="WelcomeAuthPageOverlay"/> via <see cref="AuthButtonController"/>.
    /// </summary>
    private async void OnAuthClicked(object? sender, TappedEventArgs e)
    {
        await _authController!.OnAuthClickedAsync();
    }

    private void SetAuthLoading(bool isLoading)
    {
        AuthLoadingView.IsVisible = isLoading;
        AuthLoadingView.IsRunning  = isLoading;
    }

    private Task UpdateAuthButtonUi(AuthUiState state)
    {
        bool isAuthenticated = state.IsAuthenticated;

        AuthLoginView.IsVisible = !isAuthenticated;
        AuthConnectedView.IsVisible = isAuthenticated;

        if (isAuthenticated)
        {
            AuthBorder.StrokeThickness = 0;
        }
        else
        {
            bool isSubscriptionActive = Subscriptions.Subscriptions.Instance.IsSubscriptionActive();
            AuthButtonLabel.TextColor = isSubscriptionActive ? Colors.Goldenrod : Colors.White;
            AuthBorder.Stroke = isSubscriptionActive ? Brush.Goldenrod : Brush.White;
            AuthBorder.StrokeThickness = 1;
        }

        // Keep profile visual separated from account-provider naming.
        if (isAuthenticated)
        {
            if (state.IsEmail)
            {
                AuthSystemLogoImage.Source = ImageSource.FromFile("talvetec_logo_badge.png");
                AuthConnectedImage.Source = ImageSource.FromFile("talvetec_account_avatar.png");
            }
            else
            {
                string? googlePhotoUrl = state.IsGoogle ? GoogleUserInfoService.GetCachedPhotoUrl() : VKIDUserInfoStorage.GetCachedPhotoUrl();
                AuthSystemLogoImage.Source = state.IsGoogle ? ImageSource.FromFile("google_icon.png") : ImageSource.FromFile("vk_id_logo_white.png");
                // The cached photo link of either provider is used; a blank one falls back to the
                // placeholder image.
                AuthConnectedImage.Source = string.IsNullOrWhiteSpace(googlePhotoUrl) ? ImageSource.FromFile("person_placeholder_white.png") : ImageSource.FromUri(new Uri(googlePhotoUrl));
            }
        }

        return Task.CompletedTask;
    }

    void ISubscriptionPage.OnEventSubscriptionError(object? sender, EventArgs e) {
        OnEventSubscriptionError(sender, e);
    }
void ISubscriptionPage.OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e) {
        OnEventInitBillingRuStoreSuccess(sender, e);
    }

    private void AttachWindowsFileDrop()
    {
        WindowsFileDropService.Attach(
            Content,
            DropTargetKind.ImportFile,
            () => !VaultLockService.IsLocked,
            ApplyDroppedImportFileAsync,
            OnDroppedImportFileRejected);
    }

    /// <summary>
    /// Applies a validated dropped file: CSV files go to the Chrome/Edge password import,
    /// all other files (such as ZIP archives) to the import popup, which sniffs the format.
    /// </summary>
    private async Task ApplyDroppedImportFileAsync(DroppedFileContent content)
    {
        // The extension alone decides the route; the content of a CSV file is not checked here.
        bool isChromeCsv = string.Equals(Path.GetExtension(content.FileName), ".csv", StringComparison.OrdinalIgnoreCase);
        if (!isChromeCsv)
        {
            PopupImportData popup = new(m_viewModel.DataStore, content.FileName, content.Content);
            popup.ImportCompleted += OnImportDataCompleted;
            this.ShowPopup(popup);
            return;
        }

        await ImportDroppedCsvAsync(content);
    }

    private async Task ImportDroppedCsvAsync(DroppedFileContent content)
    {
        PopupProccessing popup = new PopupProccessing { TextLabelProcess = AppResource.SettingsImportChrome };
        this.ShowPopup(popup);
        bool success = false;

        try
        {
            using MemoryStream stream = new(content.Content);
            ImportPasswords importer = new();
            success = await importer.ImportChromePasswords(m_viewModel.DataStore, stream);

            if (success)
            {
                AnalyticsService.TrackImport("chrome_csv", 1);
            }
        }
        finally
        {
            // Runs even when the import throws, so the popup always gets a result and the list is
            // reloaded; the exception itself still propagates to the caller.
            popup.SetResult(success ? PopupProccessing.ResultType.SuccessFromImport : PopupProccessing.ResultType.FailedFromImport);
            m_viewModel.LoadItemsCommand.Execute(null);
        }
    }

    private void OnImportDataCompleted(object? sender, ImportDataResultEventArgs e)
    {
        // Progress events are ignored; only the terminal one closes the popup and shows the
        // summary.
        if (!e.IsTerminal || sender is not PopupImportData popup)
        {
            return;
        }

        // Detached before closing so that a later event from the same popup cannot run this
        // handler twice.
        popup.ImportCompleted -= OnImportDataCompleted;
        popup.CloseAsync();

        if (e.Success)
        {
            AnalyticsService.TrackImport(e.Format, e.AddedCount);
            MessagePopup successPopup = new(
                AppResource.ImportSuccessTitle,
                string.Format(AppResource.ImportSuccessDesc, e.AddedCount, e.SkippedCount),
                MessagePopup.MessageType.Success);
            this.ShowPopup(successPopup);
        }
        else
        {
            MessagePopup errorPopup = new(
                AppResource.ImportErrorTitle,
                e.ErrorMessage ?? AppResource.ImportError,
                MessagePopup.MessageType.Error);
            this.ShowPopup(errorPopup);
        }

        m_viewModel.LoadItemsCommand.Execute(null);
    }

    private void OnDroppedImportFileRejected(DropVerdict verdict)
    {
        string? reason = WindowsFileDropService.DescribeRejection(verdict);
        // A null description means the rejection is silent and shows no message.
        if (reason == null)
        {
            return;
        }

        MessagePopup errorPopup = new(
            AppResource.ImportErrorTitle,
            reason,
            MessagePopup.MessageType.Error);
        this.ShowPopup(errorPopup);
    }
}
