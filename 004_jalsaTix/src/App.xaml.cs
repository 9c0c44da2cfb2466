/*
 * Acts as the application root: it picks which page the single window shows and swaps that root
 * page as the vault, lock and sign-in state changes. At startup, InitializeApp runs app-wide setup
 * and then asks a vault startup coordinator for a mode, which DetermineRootPageAsync maps to an
 * unlock, setup, warning or main page. Incoming links (discount card shortcut, otpauth and
 * migration links, subscription reminders, OAuth callbacks, autofill saves) are first stored in
 * pending fields. They are acted on once a window exists and, where needed, the user is past the
 * lock screen. Root swaps run inside RunRootNavigationAsync, whose depth counter holds discount
 * links back until the swap finishes. On Windows, closing the window is cancelled first so the
 * vault can be locked and the exit prepared before the app quits.
 */
using System.Diagnostics;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;

using jalsaTix.Resources;
using jalsaTix.Windows;
using jalsaTix.Windows.Update;
using jalsaTix.Views;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.Forms;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Services.Update;
using jalsaTix.Services.Vault;
using jalsaTix.ItemDataLib.Auth;
using jalsaTix.ItemDataLib.Autofill;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Subscriptions;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.Export;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.TotpAddImport;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Services.Layout;

namespace jalsaTix;

public partial class App : Application
{
    /// <summary>
    /// Number of RunRootNavigationAsync calls now running. While it is above zero,
    /// HandleDiscountCardUri only stores the link, and the outermost call replays it when it ends.
    /// For example, a link that arrives during InitializeWindowAsync (depth 1) waits until that
    /// call finishes and the depth drops back to 0.
    /// </summary>
    private int _rootNavigationDepth;
    /// <summary>
    /// Set while OpenFullAppFromQuickAccessAsync runs, so a second request that arrives during the
    /// swap returns at once instead of building another root.
    /// </summary>
    private bool _isOpeningFullApp;
    /// <summary>
    /// Plain otpauth link waiting for the user to get past the lock screen. NavigateToNewTotpPage
    /// consumes it; HandleMainView and OnSleep drop it.
    /// </summary>
    private string? _pendingOtpAuthUri;
    private string? _pendingOtpAuthMigrationUri;
    /// <summary>
    /// Only whether this is set matters here; the stored text is never read for its content, and
    /// every path clears it before acting on it.
    /// </summary>
    private string? _pendingDiscountCardUri;
    /// <summary>
    /// Consumed by InitializeApp, which turns it into the SubscriptionNewYearPage destination for
    /// the first root page.
    /// </summary>
    private string? _pendingNewYearSubscriptionUri;
    private string? _pendingPriceIncreaseReminderUri;
    private string? _pendingTBankAuthCallbackUri;
    private string? _pendingGoogleAuthCallbackUri;
    /// <summary>
    /// Latest autofill save request; a newer request overwrites an older one. While it is set,
    /// CreateWindow does not simply hand back the existing window.
    /// </summary>
    private (string Uri, string SiteName, string Username, string Password)? _pendingAutofillSave;
    /// <summary>
    /// One-shot request for NavigateToTotpTab. Failure paths clear it so that a later call does not
    /// switch tabs unexpectedly.
    /// </summary>
    private bool _shouldNavigateToTotpTab;
    /// <summary>
    /// Warning chosen by DetermineRootPageAsync for the legacy low-space and migration-failed
    /// modes. It is shown once, after the new root page has loaded.
    /// </summary>
    private string? _pendingVaultNoticeMessage;
    /// <summary>
    /// Static, so the InlineFormCoordinator handler is attached only once per process, even if
    /// CreateWindow builds more than one window.
    /// </summary>
    private static bool s_isSubscribedToFormCoordinator;
    /// <summary>
    /// Set just before Quit, after the vault has been locked and the exit prepared, so the next
    /// window Closing event is allowed through.
    /// </summary>
    private static bool s_isWindowCloseReady;
    /// <summary>
    /// True while a close or update-exit preparation runs. Repeated close requests are cancelled
    /// and ignored, and CloseForUpdateAsync refuses to start a second preparation.
    /// </summary>
    private static bool s_isWindowClosing;

    private static bool m_bFingerprintExists = false;
    /// <summary>
    /// Upper bound on waiting for unsaved writes before the lock screen replaces the session.
    /// </summary>
    private static readonly TimeSpan LockPendingWritesTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Upper bound on VaultLockService.LockAsync during close or update. When it runs out, the
    /// timeout exception is swallowed and the exit goes on.
    /// </summary>
    private static readonly TimeSpan WindowClosingLockTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Wraps every root page replacement. The depth is lowered in finally, so a failing action
    /// still ends the deferral period. Only the outermost call, with a window present and a
    /// discount link stored, queues ProcessPendingDiscountCardUri, which itself runs through this
    /// wrapper again.
    /// </summary>
    private async Task RunRootNavigationAsync(Func<Task> action)
    {
        _rootNavigationDepth++;
        try
        {
            await action();
        }
        finally
        {
            _rootNavigationDepth--;

            // Отложенный диплинк: выполняем ПОСЛЕ завершения root‑навигации,
            // на основном потоке, чтобы обработчик не мог вложиться в неё.
            if (_rootNavigationDepth == 0
                && !string.IsNullOrEmpty(_pendingDiscountCardUri)
                && Windows.Count > 0)
            {
                MainThread.BeginInvokeOnMainThread(ProcessPendingDiscountCardUri);
            }
        }
    }

    /// <summary>
    /// Removes modal pages one at a time, without animation. Windows[0] is read again on each pass,
    /// so the loop also ends if the window or its page goes away.
    /// </summary>
    private async Task PopAllModalsAsync()
    {
        while (Windows.Count > 0
            && Windows[0]?.Page?.Navigation is { ModalStack.Count: > 0 } navigation)
            await navigation.PopModalAsync(false);
    }

    /// <summary>
    /// Builds a new Category object on each call, with the fixed discount card GUID and the
    /// localized name. It is shared by the quick-access roots and by the card list pushed over the
    /// main UI.
    /// </summary>
    internal static Category CreateDiscountCardsCategory() => new()
    {
        GUID = UniDataStore.GuidCategoryDiscountCard,
        Name = AppResource.CategoryNameDiscountCards
    };
    
    
    /// <summary>
    /// Window creation happens later, in CreateWindow. The export cleanup is started on the thread
    /// pool and not awaited, so it does not hold up construction.
    /// </summary>
    public App ()
    {
        AuthSessionEndedHandler.Initialize();
        _ = Task.Run(ExportService.CleanupStaleExports);
        PopupSafeAreaService.Attach(this);
        PopupAdaptiveLayoutService.Attach(this);

        // Десктоп‑протокол: входящий URI передаётся обработчику OAuth-колбэков.
        WindowsSingleInstance.ProtocolActivated += (_, uri) => HandleOAuthCallbackUri(uri);
    }

    /// <summary>
    /// Counts only the root of the first window's NavigationPage, so pages pushed above MainPage or
    /// AdaptiveShellPage still return true.
    /// </summary>
    private bool IsMainUiRoot()
    {
        if (Windows.Count <= 0
            || Windows[0].Page is not NavigationPage { RootPage: Views.MainPage or AdaptiveShellPage })
            return false;

        return true;
    }

    /// <summary>
    /// Идет ли первичная настройка (первый запуск, ввод пароля, восстановление WebDAV и т.п.),
    /// пока пользователь еще не вошел в основной интерфейс.
    /// </summary>
    private bool IsVaultSetupFlowInProgress()
    {
        // With no window, or a window without a page, no setup flow can be on screen.
        if (Windows.Count <= 0 || Windows[0]?.Page is not { } rootPage)
            return false;

        // Основной интерфейс (вкладки/адаптивная оболочка) достигнут — это не flow первоначальной
        // настройки.
        if (rootPage is NavigationPage { RootPage: Views.MainPage or AdaptiveShellPage })
            return false;

        // The root page is checked first, then every page pushed on it and every modal page; any
        // match marks setup as in progress.
        if (IsSetupFlowPage(rootPage))
            return true;

        // Проверяем также страницы в стеке навигации и в модальном стеке.
        if (rootPage.Navigation is not null)
        {
            foreach (var page in rootPage.Navigation.NavigationStack)
                if (IsSetupFlowPage(page))
                    return true;

            foreach (var page in rootPage.Navigation.ModalStack)
                if (IsSetupFlowPage(page))
                    return true;
        }

        return false;
    }

    /// <summary>
    /// Looks inside a NavigationPage at both its root and its current page. For example, the stack
    /// built by BuildLegacyV1PageAsync, with PinLockerPage at the root and MasterPasswordPage on
    /// top, is caught through its current page.
    /// </summary>
    internal static bool IsSetupFlowPage(Page? page)
    {
        if (page is null)
            return false;

        if (page is NavigationPage childNavigation)
            return IsSetupFlowPage(childNavigation.RootPage) || IsSetupFlowPage(childNavigation.CurrentPage);

        return page is PinSettingPage or MasterPasswordPage or VaultFirstRunPage or VaultRestoreWebDavPage
            or ForgotMasterPassPage or WelcomeAuthPage;
    }

    /// <summary>
    /// Quick-access mode is recognised by an ItemsPage root whose IsQuickAccess flag is set.
    /// </summary>
    internal bool IsQuickAccessRoot()
        => Windows.Count > 0
            && Windows[0].Page is NavigationPage { RootPage: ItemsPage { IsQuickAccess: true } };

    /// <summary>
    /// Turns the service's decision into a new root page. A null result means either that the mode
    /// needs no new root, or that two waits for vault conversion were used up; the caller then
    /// keeps or builds its usual page.
    /// </summary>
    private async Task<NavigationPage?> BuildDiscountShortcutRootAsync(
        bool isMainUiRoot, bool isSetupFlowInProgress)
    {
        // At most two decisions are taken: if migration is still running after one wait, the
        // second decision is also WaitForConversion and the loop ends with null, so the caller
        // falls back to the normal startup path.
        const int maxRetries = 2;
        for (var attempt = 0; attempt < maxRetries; attempt++)
        {
            var mode = await DiscountQuickAccessService.DecideShortcutLaunchAsync(
                isMainUiRoot, isSetupFlowInProgress);

            if (mode == DiscountShortcutLaunchMode.WaitForConversion)
            {
                // Пока идет конвертация хранилища, показываем экран обновления.
                if (Windows.Count > 0)
                    Windows[0].Page = new NavigationPage(new VaultUpdatingPage());
                await VaultMigrationService.WaitForConversionIdleAsync();
                continue;
            }

            return await CreatePageForModeAsync(mode);
        }

        // Исчерпали попытки дождаться миграции: открываем обычный путь запуска приложения.
        return null;
    }

    /// <summary>
    /// Each call builds a fresh root page, or returns null for the modes that keep the current
    /// root.
    /// </summary>
    private async Task<NavigationPage?> CreatePageForModeAsync(DiscountShortcutLaunchMode mode)
    {
        switch (mode)
        {
            // These modes produce no new root: WaitForConversion is handled by the retry loop,
            // FullModeExistingRoot pushes onto the existing root, and the setup-flow mode drops the shortcut.
            case DiscountShortcutLaunchMode.WaitForConversion:
            case DiscountShortcutLaunchMode.FullModeExistingRoot:
            case DiscountShortcutLaunchMode.IgnoreSetupInProgress:
                return null;

            // First-run startup is given no destination, while standard startup asks for the
            // discount card section once the vault is unlocked.
            case DiscountShortcutLaunchMode.FirstRunStartup:
                return await DetermineRootPageAsync(ShowedPage.None);

            case DiscountShortcutLaunchMode.StandardStartup:
                return await DetermineRootPageAsync(ShowedPage.DiscountCards);

            // Both quick-access modes clear the shared unlock context and close the shared data
            // store before the ItemsPage is built. The quick view therefore starts without the
            // full app's unlocked session.
            case DiscountShortcutLaunchMode.QuickAccessMirror:
                BaseViewModel.SharedUnlockContext.Clear();
                BaseViewModel.CloseSharedDataStore();

                return new NavigationPage(
                    new ItemsPage(CreateDiscountCardsCategory(),
                        DiscountQuickAccessSource.Mirror));

            // Skips the vault startup decision and goes straight to the post-unlock root: sign-in
            // if needed, otherwise the shell opened on the discount cards.
            case DiscountShortcutLaunchMode.FullModeNewRoot:
                return await CreatePostUnlockRootPageAsync(ShowedPage.DiscountCards);

            // Any mode not listed above also opens the legacy quick-access view.
            case DiscountShortcutLaunchMode.QuickAccessLegacyV1:
            default:
                BaseViewModel.SharedUnlockContext.Clear();
                BaseViewModel.CloseSharedDataStore();

                return new NavigationPage(
                    new ItemsPage(CreateDiscountCardsCategory(), DiscountQuickAccessSource.LegacyV1));
        }
    }

    private async Task ProcessDiscountCardUriOnExistingWindowAsync()
    {
        // Decides from the window as it is now. If the main UI is open, the card list goes over
        // it; during setup the link is dropped; otherwise the root page is replaced.
        var isMainUiRoot = IsMainUiRoot();
        var isSetupFlowInProgress = IsVaultSetupFlowInProgress();
        var mode = await DiscountQuickAccessService.DecideShortcutLaunchAsync(
            isMainUiRoot, isSetupFlowInProgress);

        if (mode == DiscountShortcutLaunchMode.FullModeExistingRoot)
        {
            // Основной интерфейс уже открыт: показываем раздел карт поверх корневой страницы.
            if (Windows.Count > 0 && Windows[0].Page is NavigationPage nav)
            {
                // Modal pages are removed first, then the stack is reset to its root, so the card
                // list sits directly above the main page.
                await PopAllModalsAsync();

                await nav.PopToRootAsync(false);
                await nav.PushAsync(new ItemsPage(CreateDiscountCardsCategory()), false);
            }

            return;
        }

        if (mode == DiscountShortcutLaunchMode.IgnoreSetupInProgress)
            return;

        // Иначе заменяем корневую страницу окна.
        await PopAllModalsAsync();


        // A WaitForConversion decision gives null here, because there is no retry loop on this
        // path, so the window keeps its current page.
        var page = await CreatePageForModeAsync(mode);
        if (page is not null && Windows.Count > 0)
        {
            Windows[0].Page = page;
            await ShowPendingVaultNoticeWhenPageLoadedAsync(page);
        }
    }

    private void ProcessPendingDiscountCardUri()
    {
        // The field is cleared before starting, so when the nested RunRootNavigationAsync call
        // ends it finds nothing to replay and does not run the same link twice.
        var uri = _pendingDiscountCardUri;
        _pendingDiscountCardUri = null;
        if (!string.IsNullOrEmpty(uri))
            _ = RunRootNavigationAsync(ProcessDiscountCardUriOnExistingWindowAsync);
    }

    /// <summary>
    /// Явно переходит к полному приложению из быстрого режима (кнопка «В приложение»).
    /// В отличие от жеста «Назад», здесь выполняется полноценная замена root‑page.
    /// </summary>
    public async Task OpenFullAppFromQuickAccessAsync()
    {
        // A repeated request while one is running is ignored; the flag is reset in finally even if
        // building the root fails.
        if (_isOpeningFullApp)
            return;

        _isOpeningFullApp = true;
        try
        {
            await RunRootNavigationAsync(async () =>
            {
                await PopAllModalsAsync();

                // returnToQuickAccess reaches PinLockerPage for UnlockPin, ForgotPINPage for
                // RequireMasterPassword, and the legacy PIN locker only when a PIN is enabled.
                var root = await DetermineRootPageAsync(ShowedPage.DiscountCards, returnToQuickAccess: true);
                if (root is not null && Windows.Count > 0)
                {
                    Windows[0].Page = root;
                    await ShowPendingVaultNoticeWhenPageLoadedAsync(root);
                }
            });
        }
        finally
        {
            _isOpeningFullApp = false;
        }
    }

    /// <summary>
    /// Возвращает приложение в быстрый режим дисконтных карт.
    /// </summary>
    public async Task ReturnToQuickAccessAsync()
    {
        // The service is asked to decide as if neither the main UI nor a setup flow were open. A
        // null result leaves the current page in place.
        await RunRootNavigationAsync(async () =>
        {
            var page = await BuildDiscountShortcutRootAsync(
                isMainUiRoot: false, isSetupFlowInProgress: false);
            if (page is not null && Windows.Count > 0)
                Windows[0].Page = page;
        });
    }

    // Доступен ли вход по отпечатку пальца.
    public static bool IsFingerprintExists
    {
        // Holds the last value stored by RefreshFingerprintAvailabilityAsync.
        get { return m_bFingerprintExists; }
    }

    public static async Task RefreshFingerprintAvailabilityAsync()
    {
        try
        {
            // If the query throws, the exception is swallowed and the previous value is kept.
            m_bFingerprintExists = await QueryFingerprintAvailabilityAsync();
        }
        catch (Exception)
        {
        }
    }

    private static Task<bool> QueryFingerprintAvailabilityAsync() => Task.FromResult(false);

    public void HandleOtpAuthUri(string uri)
    {
        // Only this field is set; a pending migration link stays as it is. If both are set,
        // NavigateToNewTotpPage handles the plain link first. With no window page yet,
        // InitializeWindowAsync picks the link up after the root has been built.
        _pendingOtpAuthUri = uri;

        if (Windows.Count > 0 && Windows[0]?.Page is not null)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
                await EnsureAuthorizationAndProcessUri());
        }
    }

    public void StorePendingOtpAuthUri(string uri, bool isMigration)
    {
        // Stores the link without acting on it and keeps only the newest kind. For example,
        // storing a migration link and then a plain one leaves only the plain link.
        if (isMigration)
        {
            _pendingOtpAuthUri = null;
            _pendingOtpAuthMigrationUri = uri;
            return;
        }

        _pendingOtpAuthUri = uri;
        _pendingOtpAuthMigrationUri = null;
    }

    public void HandleOtpAuthMigrationUri(string uri)
    {
        // Like HandleOtpAuthUri, this sets only its own field and relies on
        // EnsureAuthorizationAndProcessUri to act once the user is past the lock screen.
        _pendingOtpAuthMigrationUri = uri;

        if (Windows.Count > 0 && Windows[0]?.Page is not null)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
                await EnsureAuthorizationAndProcessUri());
        }
    }

    public void StorePendingDiscountCardUri(string uri)
    {
        // Only stores the link; InitializeApp or CreateWindow acts on it later.
        _pendingDiscountCardUri = uri;
    }

    public void HandleDiscountCardUri(string uri)
    {
        // Without a window the link waits for startup; InitializeApp then builds the shortcut root
        // from it.
        if (Windows.Count == 0 || Windows[0]?.Page is null)
        {
            _pendingDiscountCardUri = uri;
            return;
        }

        // Во время root‑навигации диплинк откладывается до её завершения.
        if (_rootNavigationDepth > 0)
        {
            _pendingDiscountCardUri = uri;
            return;
        }

        // Cleared before dispatching, so the replay in RunRootNavigationAsync cannot run the same
        // link a second time.
        _pendingDiscountCardUri = null;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _ = RunRootNavigationAsync(ProcessDiscountCardUriOnExistingWindowAsync);
        });
    }

    public void HandleTBankAuthCallback(string uri)
    {
        // The link is stored, then subscribers are raised at once on the calling thread.
        _pendingTBankAuthCallbackUri = uri;
        TBankAuthCallbackReceived?.Invoke(this, uri);
    }

    public event EventHandler<string>? TBankAuthCallbackReceived;

    public void HandleGoogleAuthCallback(string uri)
    {
        _pendingGoogleAuthCallbackUri = uri;
        GoogleAuthCallbackReceived?.Invoke(this, uri);
    }

    public event EventHandler<string>? GoogleAuthCallbackReceived;

    public void HandleVKIDAuthCallback(string uri)
    {
        // Raised at once on the calling thread; nothing is stored.
        VKIDAuthCallbackReceived?.Invoke(this, uri);
    }

    public event EventHandler<string>? VKIDAuthCallbackReceived;

    public void HandleOAuthCallbackUri(string uri)
    {
        // A new config object supplies the VK ID redirect on each call. Google is matched by a
        // case-insensitive prefix against its own redirect.
        var redirectUri = new VKIDAuthConfig().RedirectUri;
        // VK ID and Google callbacks are routed here; any other URI passed to this method is ignored.
        if (OAuthCallbackRouteDecision.Resolve(uri, redirectUri) == OAuthCallbackProvider.VKID)
            HandleVKIDAuthCallback(uri);
        else if (uri.StartsWith(new Services.GoogleAuth.GoogleAuthConfig().RedirectUri, StringComparison.OrdinalIgnoreCase))
            HandleGoogleAuthCallback(uri);
    }

    public void HandleNewYearSubscriptionUri(string uri)
    {
        // Stored so that a cold start through InitializeApp opens SubscriptionNewYearPage. If
        // MainPage is already on screen, the first tab is selected and its CategoryPage is asked
        // to show the reminder; any exception is swallowed.
        _pendingNewYearSubscriptionUri = uri;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (Windows.Count > 0
                    && Windows[0].Page is NavigationPage navPage
                    && (navPage.CurrentPage ?? navPage.RootPage) is MainPage mainPage)
                {
                    mainPage.CurrentPage = mainPage.Children[0];
                    if (mainPage.CurrentPage is CategoryPage categoryPage)
                        categoryPage.ShowSubscriptionReminderIfNeeded(true);
                }
            }
            catch (Exception)
            {
            }
        });
    }

    public void HandlePriceIncreaseReminderUri(string uri)
    {
        // Same pattern as the New Year link, but with the price-increase reminder.
        _pendingPriceIncreaseReminderUri = uri;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (Windows.Count > 0
                    && Windows[0].Page is NavigationPage navPage
                    && (navPage.CurrentPage ?? navPage.RootPage) is MainPage mainPage)
                {
                    mainPage.CurrentPage = mainPage.Children[0];
                    if (mainPage.CurrentPage is CategoryPage categoryPage)
                        categoryPage.ShowPriceIncreaseReminderIfNeeded(true);
                }
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Переинициализирует приложение, если в окне не открыты основной интерфейс или страницы входа.
    /// </summary>
    public void HandleMainView()
    {
        // Rebuilds the whole app unless the main page, a PIN page or the sign-in page is already
        // the root or in the stack. It runs as a root navigation, so discount links that arrive
        // meanwhile are deferred.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await RunRootNavigationAsync(async () =>
            {
                try
                {
                    if (Windows.Count == 0)
                        return;

                    if (Windows[0].Page is NavigationPage navPage)
                    {
                        var currentRoot = navPage.RootPage ?? navPage.CurrentPage;
                        // The root is checked first, then every page in the stack, which catches a
                        // lock page pushed above some other root.
                        if (currentRoot is Views.MainPage or PinLockerPage or PinSettingPage or WelcomeAuthPage)
                            return;

                        if (navPage.Navigation?.NavigationStack?.Any(
                                p => p is Views.MainPage or PinLockerPage or PinSettingPage or WelcomeAuthPage) == true)
                            return;
                    }

                    // Dropping these links sends the rebuild to the regular start page instead of
                    // the card shortcut or the TOTP flow.
                    _pendingDiscountCardUri = null;
                    _pendingOtpAuthUri = null;

                    if (IsQuickAccessRoot())
                        await PopAllModalsAsync();

                    var rootPage = await InitializeApp();
                    if (rootPage is null)
                    {
                        // A null root means startup failed, and the app is closed instead of being
                        // left on the loading page.
                        CloseApplicationBase.CloseApplication();
                        return;
                    }

                    Windows[0].Page = rootPage;
                    await ShowPendingVaultNoticeWhenPageLoadedAsync(rootPage);
                }
                catch (Exception)
                {
                }
            });
        });
    }

    /// <summary>
    /// Проверяет, авторизован ли пользователь (не нужно ли ввести PIN/пароль)
    /// </summary>
    private bool IsUserAuthorized()
    {
        // Only a MainPage as the current or root page counts as past the lock screen; any other
        // page returns false, and callers then wait on WaitForAuthorizationAsync.
        if (Windows.Count == 0 || Windows[0]?.Page == null)
            return false;

        var page = Windows[0].Page;

        // Если страница блокировки или создания PIN — пользователь не авторизован
        if (page is NavigationPage navPage)
            return (navPage.CurrentPage ?? navPage.RootPage) is MainPage;

        return page is MainPage;
    }

    /// <summary>
    /// Completed by NotifyAuthorizationCompleted. CreateWindow replaces it only when it builds a
    /// new window and this task has already completed.
    /// </summary>
    private TaskCompletionSource<bool> _authorizationCompletionSource = new();

    public Task WaitForAuthorizationAsync() => _authorizationCompletionSource.Task;

    public void NotifyAuthorizationCompleted()
    {
        // Completes at most once; later calls find the task completed and do nothing.
        if (!_authorizationCompletionSource.Task.IsCompleted)
            _authorizationCompletionSource.SetResult(true);
    }

    /// <summary>
    /// Обеспечивает авторизацию пользователя и обработку pending URI
    /// </summary>
    private async Task EnsureAuthorizationAndProcessUri()
    {
        // Если пользователь еще не авторизован — ждем авторизации
        if (!IsUserAuthorized())
        {
            // Waits with no time limit. If OnSleep clears the pending links in the meantime, the
            // check below finds nothing and no page opens.
            await WaitForAuthorizationAsync();
        }

        // Обрабатываем pending URI после успешной авторизации
        if (!string.IsNullOrEmpty(_pendingOtpAuthUri) || !string.IsNullOrEmpty(_pendingOtpAuthMigrationUri))
        {
            await NavigateToNewTotpPage();
        }
    }

    /// <summary>
    /// Переходит на страницу добавления нового TOTP (или импорта в случае миграции).
    /// </summary>
    private async Task NavigateToNewTotpPage()
    {
        // Takes and clears exactly one link per call, preferring a plain link over a migration
        // link.
        string? uri = null;
        bool isMigration = false;

        if (!string.IsNullOrEmpty(_pendingOtpAuthUri))
        {
            uri = _pendingOtpAuthUri;
            _pendingOtpAuthUri = null;
            isMigration = false;
            
        }
        else if (!string.IsNullOrEmpty(_pendingOtpAuthMigrationUri))
        {
            uri = _pendingOtpAuthMigrationUri;
            _pendingOtpAuthMigrationUri = null;
            isMigration = true;
        }

        if (string.IsNullOrEmpty(uri))
            return;

        try
        {
            var page = Windows[0]?.Page;
            if (page is not NavigationPage navPage)
                return;

            // Without the TOTP feature, the subscription offer is shown and both billing events
            // are subscribed. Either event removes both handlers. The link is already cleared, so
            // it does not open after a purchase.
            if (!Features.IsAvailableTOTP())
            {
                Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
                Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
                await SubscriptionView.CheckAndShowSubscription(page, false);
                return;
            }

            // Устанавливаем флаг перехода на вкладку TOTP
            _shouldNavigateToTotpTab = true;

            if (isMigration)
            {
                // A migration link that fails to parse, or that holds no entries, opens nothing
                // and cancels the tab switch.
                var migrateResult = GoogleAuthenticatorMigrationService.ParseMigrationUri(uri);
                if (!migrateResult.Success || migrateResult.Entries.Count == 0)
                {
                    _shouldNavigateToTotpTab = false;
                    return;
                }

                // После импорта закрываем окно импорта и переходим на вкладку TOTP.
                EventHandler<int>? handler = null;
                // One-shot handler on a static event: it removes itself on the first
                // ImportCompleted, so later imports elsewhere do not trigger this navigation. It
                // closes the import modal if one is open, quits if no window page remains, and
                // then switches tabs.
                handler = (s, importedCount) =>
                {
                    ImportTOTPPage.ImportCompleted -= handler;
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        if (navPage.Navigation.ModalStack.Count > 0)
                            await navPage.Navigation.PopModalAsync(false);
                        else if (Windows.Count == 0 || Windows[0]?.Page is null)
                            Application.Current?.Quit();

                        NavigateToTotpTab();
                    });
                };
                ImportTOTPPage.ImportCompleted += handler;

                var pageImportUri = new ImportTOTPPage(migrateResult.Entries, true);
                await navPage.Navigation.PushModalAsync(new NavigationPage(pageImportUri), false);
            }
            else
            {
                await OpenNewTotpFromLinkAsync(navPage, uri);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"NavigateToNewTotpPage-error: {ex.Message}");
            // При ошибке сбрасываем флаг
            _shouldNavigateToTotpTab = false;
        }
    }

    /// <summary>
    /// The link is read as if a scanner had found it, with no decoded candidates. Only an Account
    /// result opens a form; other results show their message, if any, and stop.
    /// </summary>
    private async Task OpenNewTotpFromLinkAsync(NavigationPage navPage, string uri)
    {
        var rootPage = navPage.CurrentPage ?? navPage.RootPage;
        // The form is hosted by the adaptive shell itself, or by the TOTP page of a MainPage. Any
        // other root has no host, and the link is dropped.
        var totpHost = rootPage switch
        {
            AdaptiveShellPage adaptiveShell => (Page?)adaptiveShell,
            MainPage mainPage => mainPage.TotpPage,
            _ => null
        };
        if (totpHost is null)
        {
            _shouldNavigateToTotpTab = false;
            return;
        }
        var interpretation = TotpScanFlow.Interpret(new CodeSourceResult(
            CodeSourceStatus.Found, Array.Empty<DecodedCandidate>(), uri), false);
        if (interpretation.Kind != TotpScanStepKind.Account)
        {
            _shouldNavigateToTotpTab = false;
            if (!string.IsNullOrEmpty(interpretation.Message))
                await FormDialogService.ShowMessageAsync(totpHost, string.Empty, interpretation.Message);
            return;
        }
        // The shell shows its TOTP section directly and the flag is cleared, while the tabbed
        // MainPage goes through NavigateToTotpTab.
        if (rootPage is AdaptiveShellPage shell)
        {
            _shouldNavigateToTotpTab = false;
            shell.ShowTotpSection();
        }
        else
        {
            NavigateToTotpTab();
        }
        // The new form is prefilled from the parsed account, with "link" as the source label.
        await TotpAddImportService.OpenNewFormAsync(
            totpHost, FormOrigin.TotpDeepLink,
            TotpFormViewModel.ToPrefill(interpretation.Account!, "link"));
    }

    private async void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        // Both billing handlers remove both subscriptions, so whichever event fires first ends the
        // pair.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }
    
    private void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }

    /// <summary>
    /// Переходит на вкладку TOTP, если был получен TOTP URI.
    /// </summary>
    private void NavigateToTotpTab()
    {
        // Does nothing unless a TOTP flow asked for it, and clears the request first, so each
        // request switches tabs at most once. It handles a MainPage inside a NavigationPage or on
        // its own; exceptions are only logged.
        if (!_shouldNavigateToTotpTab)
            return;

        _shouldNavigateToTotpTab = false;

        try
        {
            if (Windows.Count > 0 && Windows[0]?.Page is { } page)
            {
                // Проверяем, находимся ли мы в MainPage
                if (page is NavigationPage nav)
                {
                    if ((nav.CurrentPage ?? nav.RootPage) is MainPage mainPage)
                    {
                        // Переключаемся на вкладку TOTP (индекс 1)
                        mainPage.CurrentPage = mainPage.Children[1];
                    }
                }
                else if (page is MainPage mainPage)
                {
                    mainPage.CurrentPage = mainPage.Children[1];
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"NavigateToTotpTab-error: {ex.Message}");
        }
    }

    /// <summary>
    /// Инициализирует приложение: настройки, БД, определяет корневую страницу
    /// </summary>
    private async Task<NavigationPage?> InitializeApp()
    {
        // Steps run in a fixed order: language, theme, resources, subscription state, fingerprint,
        // tab names, discount quick-access setup, the discount shortcut, and then the regular
        // root. Any exception logs, closes the app and returns null.
        try
        {
            // The language the user chose, else the system's.
            var language = Preferences.Get("language", "");
            // An empty stored value means no user choice, so the language comes from the current
            // thread culture.
            SettingsPage.SetLanguage(language.Length > 0 ? language : SettingsPage.GetCultureLanguage(System.Threading.Thread.CurrentThread.CurrentCulture));

            // Применяем выбранную пользователем тему
            var preferredTheme = ThemeService.GetPreferredTheme();
            Application.Current!.UserAppTheme = preferredTheme;
            
            InitializeComponent();

            // Загружаем сохраненное состояние подписки
            await SubscriptionStateLoader.EnsureLoadedAsync();

            // Инициализируем подписку; ошибка не прерывает запуск
            try
            {
                // A failure here is logged and startup goes on.
                await Subscriptions.Subscriptions.Instance.InitTALVETECSubscriptionAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[App] InitTALVETECSubscriptionAsync error: {ex.Message}");
            }

            // The value is discarded; the property is read only to evaluate its getter at this
            // point.
            _ = Subscriptions.Subscriptions.Instance.IsRuStoreInstalled;

            // Загружаем информацию о наличии отпечатка в системе
            await RefreshFingerprintAvailabilityAsync();

            // Определяем значения вкладок
            UniDataStore.CategoryNameAll = AppResource.CategoryNameAll;
            UniDataStore.CategoryNameCards = AppResource.CategoryNameCards;
            UniDataStore.CategoryNameDiscountCards = AppResource.CategoryNameDiscountCards;
            UniDataStore.CategoryNameDocuments = AppResource.CategoryNameDocuments;

            // Инициализируем быстрый доступ к дисконтным картам
            await Task.Run(DiscountQuickAccessService.InitializeOnStartup);

            // The link is cleared before the shortcut root is built, so it is tried once. A null
            // result or an exception falls through to the regular startup below.
            if (!string.IsNullOrEmpty(_pendingDiscountCardUri))
            {
                _pendingDiscountCardUri = null;
                try
                {
                    var discountRoot = await BuildDiscountShortcutRootAsync(
                        isMainUiRoot: false, isSetupFlowInProgress: false);
                    if (discountRoot is not null)
                        return discountRoot;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[App.InitializeApp] HandleDiscountCardUri error: {ex.Message}");
                }
            }

            // Определяем страницу, которую нужно показать после входа.
            var showedPageInitApp = ShowedPage.None;

            // If both reminder links are pending, the New Year page wins and the price-increase
            // link stays stored.
            if (!string.IsNullOrEmpty(_pendingNewYearSubscriptionUri))
            {
                _pendingNewYearSubscriptionUri = null;
                showedPageInitApp = ShowedPage.SubscriptionNewYearPage;
            }
            else if (!string.IsNullOrEmpty(_pendingPriceIncreaseReminderUri))
            {
                _pendingPriceIncreaseReminderUri = null;
                showedPageInitApp = ShowedPage.PriceIncreaseReminderPage;
            }

            return await DetermineRootPageAsync(showedPageInitApp);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"InitializeApp-error: {ex.Message}");
            CloseApplicationBase.CloseApplication();
        }
        return null;
    }

    /// <summary>
    /// Корневая страница после разблокировки: вход в аккаунт, если он еще не выполнен,
    /// иначе адаптивная оболочка приложения.
    /// </summary>
    public static async Task<NavigationPage?> CreatePostUnlockRootPageAsync(
        ShowedPage showedPage = ShowedPage.None)
    {
        // A vault that is unlocked but not yet signed in gets the sign-in page, which carries the
        // destination. Otherwise the shell is built for the current layout width band.
        if (!await AuthState.IsAuthenticatedAsync())
            return new NavigationPage(new WelcomeAuthPage(showedPage));

        return new NavigationPage(
            AdaptiveShellHost.BuildRoot(showedPage, AdaptiveLayoutService.Current.CurrentLayout));
    }

    /// <summary>
    /// Определяет корневую страницу в зависимости от состояния авторизации.
    /// </summary>
    private async Task<NavigationPage?> DetermineRootPageAsync(
        ShowedPage showedPage, bool returnToQuickAccess = false)
    {
        // view supplies the data store and the PIN and master password checks, and is handed on to
        // the PIN locker pages.
        var view = new SettingsViewModel(
            true
        );
        var coordinator = BaseViewModel.CreateSharedStartupCoordinator();
        VaultStartupDecision decision;
        // The tracker scope marks the updating screen and the startup decision as a vault
        // migration; it ends with the using block, even on an exception.
        using (DataOperationTracker.Begin(DataOperationKind.VaultMigration))
        {
            await ShowUpdatingScreenIfMigrationLikelyAsync(coordinator);

            // Закрываем соединение с базой перед определением режима запуска,
            // чтобы файл базы не был занят во время миграции.
            view.DataStore.CloseDB();

            decision = await coordinator.DetermineStartupAsync();
        }

        // Закрываем соединение, открытое во время определения режима запуска.
        view.DataStore.CloseDB();

        // Corrupted storage shows a blocking error and returns null, and callers close the app.
        // The legacy modes store a warning and build the legacy page. Any mode not listed falls
        // back to ForgotPINPage as a root flow.
        switch (decision.Mode)
        {
            case VaultStartupMode.V1StorageCorrupted:
                await ShowBlockingStorageErrorAsync();
                return null;

            case VaultStartupMode.FirstRunFork:
                return new NavigationPage(new VaultFirstRunPage());

            case VaultStartupMode.LegacyV1LowSpace:
                _pendingVaultNoticeMessage = AppResource.VaultLowSpaceMessage;
                return await BuildLegacyV1PageAsync(view, showedPage, returnToQuickAccess);

            case VaultStartupMode.LegacyV1MigrationFailed:
                _pendingVaultNoticeMessage = AppResource.VaultMigrationFailedMessage;
                return await BuildLegacyV1PageAsync(view, showedPage, returnToQuickAccess);

            case VaultStartupMode.UnlockPin:
                var pinPage = new NavigationPage(
                    new PinLockerPage(view, showedPage, returnToQuickAccess: returnToQuickAccess));
                return pinPage;

            case VaultStartupMode.Unlocked:
                return await CreatePostUnlockRootPageAsync(showedPage);

            case VaultStartupMode.RequireMasterPassword:
            default:
                return new NavigationPage(new ForgotPINPage(
                    isRootFlow: true, showedPage, returnToQuickAccess));
        }
    }

    // Если может потребоваться миграция, заранее показываем экран обновления хранилища.
    private async Task ShowUpdatingScreenIfMigrationLikelyAsync(VaultStartupCoordinator coordinator)
    {
        // Runs only when the coordinator expects a migration and a window exists. The page swap is
        // awaited on the main thread, so the updating screen is set before migration starts.
        if (coordinator.MightNeedMigration() && Windows.Count > 0 && Windows[0] is not null)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Windows[0].Page = new NavigationPage(new VaultUpdatingPage());
            });
        }
    }

    private async Task<NavigationPage?> BuildLegacyV1PageAsync(
        SettingsViewModel view, ShowedPage showedPage, bool returnToQuickAccess = false)
    {
        // A database that fails to open ends the app here, before any page is built.
        if (view.DataStore.LastConnectResult == ConnectDbResult.OpenFailed)
        {
            CloseApplicationBase.CloseApplication();
            return null;
        }

        if (!view.IsEnableMasterDB())
        {
            if (view.DataStore.LastConnectResult == ConnectDbResult.OpenFailed)
            {
                CloseApplicationBase.CloseApplication();
                return null;
            }

            // The master password page ends up on top of the PIN setup and the PIN locker, so it
            // is what the user sees first.
            var pinPage = new NavigationPage(new PinLockerPage(view, showedPage));
            var pinSettingPage = new PinSettingPage(PinSetupContext.FirstRun);
            await pinPage.Navigation.PushAsync(pinSettingPage, false);

            var passPage = new MasterPasswordPage(false);
            await pinPage.Navigation.PushAsync(passPage, false);
            return pinPage;
        }

        if (!view.IsExistsPIN())
        {
            // With no fingerprint reported, fingerprint unlock is turned off before a PIN is
            // created.
            if (!IsFingerprintExists)
                view.SetEnabledFinger(false);

            var rootPageWhenFingerExists = new NavigationPage(
                new PinLockerPage(view, showedPage));
            var pinSettingPage = new PinSettingPage(PinSetupContext.LegacyMissingPin);
            await rootPageWhenFingerExists.Navigation.PushAsync(pinSettingPage, false);
            return rootPageWhenFingerExists;
        }

        // A PIN that exists but is disabled goes straight to the post-unlock root.
        if (view.IsEnablePIN())
            return new NavigationPage(
                new PinLockerPage(view, showedPage, returnToQuickAccess: returnToQuickAccess));

        return await CreatePostUnlockRootPageAsync(showedPage);
    }

    private async Task ShowPendingVaultNoticeIfAnyAsync()
    {
        // The message is taken and cleared before the alert, so it shows at most once, even if the
        // alert fails.
        if (string.IsNullOrEmpty(_pendingVaultNoticeMessage))
            return;

        var message = _pendingVaultNoticeMessage;
        _pendingVaultNoticeMessage = null;
        if (Windows.Count > 0 && Windows[0]?.Page is { } page)
        {
            try
            {
                await page.DisplayAlert(AppResource.VaultUpdatingTitle, message, AppResource.OK);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ShowPendingVaultNoticeIfAnyAsync-error: {ex.Message}");
            }
        }
    }

    private async Task ShowPendingVaultNoticeWhenPageLoadedAsync(Page page)
    {
        if (string.IsNullOrEmpty(_pendingVaultNoticeMessage))
            return;

        // Waits up to five seconds for the page to load; if it is still not loaded, the alert is
        // tried anyway.
        await WaitForPageLoadedAsync(page, TimeSpan.FromSeconds(5));
        await ShowPendingVaultNoticeIfAnyAsync();
    }

    private static async Task WaitForPageLoadedAsync(Page page, TimeSpan timeout)
    {
        // Returns on the Loaded event or when the timeout ends, whichever comes first. WhenAny
        // does not throw on timeout, and the handler is always removed.
        if (page.IsLoaded)
            return;

        var loadedTcs = new TaskCompletionSource();
        void OnLoaded(object? sender, EventArgs e) => loadedTcs.TrySetResult();

        page.Loaded += OnLoaded;
        try
        {
            await Task.WhenAny(loadedTcs.Task, Task.Delay(timeout));
        }
        finally
        {
            page.Loaded -= OnLoaded;
        }
    }

    /// <summary>
    /// Показывает сообщение о том, что хранилище не удается прочитать, затем закрывает приложение.
    /// </summary>
    private async Task ShowBlockingStorageErrorAsync()
    {
        // The app is closed in finally whether or not the alert could be shown. With no window, it
        // closes with no message at all.
        try
        {
            var blockingPage = new ContentPage
            {
                BackgroundColor = GetStartupSplashBackgroundColor()
            };

            if (Windows.Count > 0)
            {
                Windows[0].Page = new NavigationPage(blockingPage)
                {
                    BackgroundColor = GetStartupSplashBackgroundColor()
                };

                var msg = string.Format(AppResource.WindowsVaultUnreadable, ".iazk");
                await blockingPage.DisplayAlert(AppResource.VaultOpenErrorTitle, msg, AppResource.OK);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[App.ShowBlockingStorageErrorAsync] Error: {ex.Message}");
        }
        finally
        {
            CloseApplicationBase.CloseApplication();
        }
    }
    
    /// <summary>
    /// Фоновая страница старта (скрыта, пока идет подготовка): всегда белая.
    /// </summary>
    private Page CreateStartupLoadingPage()
    {
        // Hidden white page that holds a new window until the real root is ready; the lock flow
        // also shows it while the session is reset.
        var loadingPage = new ContentPage
        {
            BackgroundColor = GetStartupSplashBackgroundColor(),
            IsVisible = false
        };

        return loadingPage;
    }

    private static Color GetStartupSplashBackgroundColor() => Colors.White;

    /// <summary>
    /// Инициализирует страницу авторизации после создания Window
    /// </summary>
    private async Task InitializeWindowAsync(Window window, IActivationState? activationState)
    {
        // Runs as a root navigation, so discount links that arrive during startup are deferred.
        // The pending otpauth handling is awaited inside it, so the depth stays above zero until
        // the user is past the lock screen.
        await RunRootNavigationAsync(async () =>
        {
            try
            {
                // Инициализируем приложение
                var rootPage = await InitializeApp();

                // Если инициализация не удалась - закрываем приложение
                if (rootPage is null)
                {
                    CloseApplicationBase.CloseApplication();
                    return;
                }

                window.Page = rootPage;
                await ShowPendingVaultNoticeWhenPageLoadedAsync(rootPage);
                
                // Если есть pending URI — обрабатываем его после авторизации
                if (!string.IsNullOrEmpty(_pendingOtpAuthUri) || !string.IsNullOrEmpty(_pendingOtpAuthMigrationUri))
                {
                    await EnsureAuthorizationAndProcessUri();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"InitializeWindowAsync error: {ex.Message}");
                CloseApplicationBase.CloseApplication();
            }
        });
    }

    /// <summary>
    /// Подключает к окну Windows сохранение геометрии, горячие клавиши, автоблокировку,
    /// проверку обновлений и перехват закрытия.
    /// </summary>
    private void ConfigureWindowsWindowLifecycle(Window window)
    {
        // Most hooks are attached on the Created event. Handlers run in the order they were added,
        // so WindowStateService.Apply has run before the Closing hook reads CurrentAppWindow.
        // Geometry is saved on each resize and again on destroy.
        window.Created += (_, _) => WindowStateService.Apply(window);
        window.SizeChanged += (_, _) => WindowStateService.Persist();
        window.Destroying += (_, _) => WindowStateService.Persist();
        window.Created += (_, _) => DesktopEscapeKeyHandler.Attach(window);
        window.Created += (_, _) => DesktopFormKeyHandler.Attach(window);
        window.Created += (_, _) => DesktopContextMenuKeyHandler.Attach(window);
        window.Created += (_, _) => DesktopPinKeyHandler.Attach(window);

        // Автоблокировка по бездействию.
        window.Created += (_, _) => WindowsAutoLockService.Instance.Start(window);
        
        // Проверка обновлений.
        UpdateControllerProvider.Current = WindowsUpdateService.Instance;
        window.Created += (_, _) => WindowsUpdateService.Instance.Start(window);

        // Перехват системного закрытия окна (крестик, Alt+F4): перед выходом блокируем хранилище.
        window.Created += (_, _) =>
        {
            var appWindow = WindowStateService.CurrentAppWindow;
            if (appWindow is not null)
                appWindow.Closing += OnAppWindowClosing;
        };
        
        // Останавливаем таймер автоблокировки при уничтожении окна
        window.Destroying += (_, _) => WindowsAutoLockService.Instance.Stop();
    }

    /// <summary>
    /// An existing window is reused if nothing is pending; a quick-access root is then rebuilt into
    /// the full app. A pending discount link or autofill save is handled on the existing window. In
    /// every other case a new window is built.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Окно уже существует и отложенных действий нет — возвращаем его.
        if (Windows.Count > 0
            && Windows[0] is not null
            && string.IsNullOrEmpty(_pendingDiscountCardUri)
            && string.IsNullOrEmpty(_pendingOtpAuthUri)
            && string.IsNullOrEmpty(_pendingOtpAuthMigrationUri)
            && !_pendingAutofillSave.HasValue)
        {
            if (IsQuickAccessRoot())
                MainThread.BeginInvokeOnMainThread(HandleMainView);

            return Windows[0];
        }

        // Диплинк «Открыть карту» при уже существующем окне.
        if (!string.IsNullOrEmpty(_pendingDiscountCardUri)
            && Windows.Count > 0
            && Windows[0] is not null)
        {
            HandleDiscountCardUri(_pendingDiscountCardUri);
            return Windows[0];
        }

        // Отложенное сохранение автозаполнения при уже существующем окне.
        if (_pendingAutofillSave.HasValue
            && Windows.Count > 0
            && Windows[0] is not null)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
                await TryProcessAutofillSaveIfAuthorizedAsync());
            return Windows[0];
        }

        // Сбрасываем TCS, если предыдущий flow завершился
        // (только для новой инициализации приложения)
        if (_authorizationCompletionSource.Task.IsCompleted)
            _authorizationCompletionSource = new TaskCompletionSource<bool>();

        Window window = new(CreateStartupLoadingPage());
        ConfigureWindowsWindowLifecycle(window);

        // Адаптивная раскладка: подписываемся на смену полосы ширины окна.
        AdaptiveLayoutService.Current.Attach(window);
        // Subscribed each time a new window is built.
        AdaptiveLayoutService.Current.LayoutChanged += OnAdaptiveLayoutBandChanged;

        // Повтор отложенной смены раскладки после закрытия модального окна.
        window.ModalPopped += OnWindowModalPopped;

        // Часы TOTP: остановка при уходе окна с переднего плана и возобновление при возврате.
        window.Stopped += OnWindowStoppedForTotpClock;
        window.Resumed += OnWindowResumedForTotpClock;

        // The static flag keeps the form coordinator handler to a single subscription.
        if (!s_isSubscribedToFormCoordinator)
        {
            s_isSubscribedToFormCoordinator = true;
            InlineFormCoordinator.Current.SessionChanged += OnInlineFormSessionChanged;
        }
        CardsTotpLockHandler.EnsureSubscribed();

        // Startup is queued on the main thread, so the window is returned first, showing the
        // hidden loading page.
        MainThread.BeginInvokeOnMainThread(
            async () => await InitializeWindowAsync(window, activationState));
        
        return window;
    }

    private void OnWindowStoppedForTotpClock(object? sender, EventArgs e)
        => TotpClock.Current.SetAppActive(false);

    private void OnWindowResumedForTotpClock(object? sender, EventArgs e)
    {
        // The clock is marked active, then RaiseNow is called at once when the window returns.
        TotpClock.Current.SetAppActive(true);
        TotpClock.Current.RaiseNow();
    }

    /// <summary>
    /// Band changes are always applied with no destination page.
    /// </summary>
    private async void OnAdaptiveLayoutBandChanged(
        object? sender, AdaptiveLayoutChangedEventArgs e) =>
        await AdaptiveShellHost.ApplyBandChangeAsync(e, ShowedPage.None);

    private async void OnWindowModalPopped(object? sender, ModalPoppedEventArgs e) =>
        await AdaptiveShellHost.RetryPostponedSwapAsync(ShowedPage.None);

    private async void OnInlineFormSessionChanged(
        object? sender, FormSessionChangedEventArgs e)
    {
        // Only a closed form retries the postponed swap; other session changes are ignored.
        if (e.Kind != FormSessionChangeKind.Closed) return;
        await AdaptiveShellHost.RetryPostponedSwapAsync(ShowedPage.None);
    }

    /// <summary>
    /// Сбрасывает стек навигации и определяет новую корневую страницу.
    /// </summary>
    public async Task ResetStackNavigationPagesAsync()
    {
        // Removes modal pages, resets the stack to its root, then builds the root from a fresh
        // vault startup decision. A null result leaves the current page.
        if (Windows.Count == 0 || Windows[0]?.Page is null)
            return;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await RunRootNavigationAsync(async () =>
            {
                var navigation = Windows[0].Page?.Navigation;
                if (navigation is not null)
                {
                    while (navigation.ModalStack.Count > 0)
                        await navigation.PopModalAsync(false);

                    if (navigation.NavigationStack.Count > 1)
                        await navigation.PopToRootAsync(false);
                }

                var rootPage = await DetermineRootPageAsync(ShowedPage.None);
                if (rootPage is not null)
                    Windows[0].Page = rootPage;
            });
        });
    }

    /// <summary>
    /// Строит страницу входа по актуальному состоянию авторизации, ничего не закрывая.
    /// </summary>
    public Task<NavigationPage?> BuildLockRootPageAsync()
        => DetermineRootPageAsync(ShowedPage.None);

    /// <summary>
    /// Блокирует приложение: закрывает модальные окна, дожидается незавершенных записей,
    /// сбрасывает сессию и заменяет корневую страницу экраном входа.
    /// </summary>
    public async Task ShowLockRootPageAsync()
    {
        // Without a window, only the session state is reset.
        if (Windows.Count == 0 || Windows[0]?.Page is null)
        {
            await ResetSessionForLockAsync();
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await RunRootNavigationAsync(async () =>
            {
                // Модальные окна прежней сессии закрываются без анимации перед подстановкой корня.
                var navigation = Windows[0].Page?.Navigation;
                if (navigation is not null)
                {
                    while (navigation.ModalStack.Count > 0)
                        await navigation.PopModalAsync(false);
                }
                
                // The loading page covers the old session while writes drain. Task.Yield lets the
                // dispatcher process the swap before the waits begin.
                Windows[0].Page = CreateStartupLoadingPage();
                await Task.Yield();
                // Waits at most three seconds for pending writes, then resets the session and
                // builds the lock root.
                await BaseViewModel.WaitForPendingWritesAsync(LockPendingWritesTimeout);
                await ResetSessionForLockAsync();

                var rootPage = await BuildLockRootPageAsync();
                if (rootPage is not null)
                    Windows[0].Page = rootPage;
            });
            // The lock look is applied after the root navigation has finished, even if no lock
            // root was built.
            ApplyLockScreenWindowAppearance();
        });
    }

    // Сбрасывает состояние адаптивной сессии и открытых форм перед показом экрана входа.
    private static Task ResetSessionForLockAsync() => MainThread.InvokeOnMainThreadAsync(() =>
    {
        // Both resets run on the main thread, and the returned task completes once they have run.
        AdaptiveSessionState.Current.Reset();
        InlineFormCoordinator.Current.DestroyForLock();
    });

    private void ApplyLockScreenWindowAppearance() => WindowStateService.ApplyLockedAppearance();
    
    protected override void OnStart()
    {
    }

    protected override void OnSleep()
    {
        // Every stored link, the autofill save and the TOTP tab request are dropped, and the
        // shared store is closed, so nothing queued before backgrounding runs on return.
        AnalyticsFunnel.AppBackgrounded(this);
        BaseViewModel.CloseSharedDataStore();
        _pendingDiscountCardUri = null;
        _pendingOtpAuthUri = null;
        _pendingOtpAuthMigrationUri = null;
        _pendingNewYearSubscriptionUri = null;
        _pendingPriceIncreaseReminderUri = null;
        _pendingAutofillSave = null;
        _shouldNavigateToTotpTab = false;
    }

    protected override void OnResume()
    {
    }

    public bool HasPendingAutofillSave => _pendingAutofillSave.HasValue;

    public void HandleAutofillSave(string uri, string siteName, string username, string password)
    {
        // Only the latest request is kept. Without a window, CreateWindow processes it later.
        _pendingAutofillSave = (uri, siteName, username, password);

        if (Windows.Count > 0 && Windows[0]?.Page is not null)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
                await TryProcessAutofillSaveIfAuthorizedAsync());
        }
    }

    private async Task TryProcessAutofillSaveIfAuthorizedAsync()
    {
        if (!_pendingAutofillSave.HasValue)
            return;

        // When the user is not past the lock screen, the save stays pending for a later call to
        // TryOpenPendingAutofillSaveAsync.
        if (!IsUserAuthorized())
            return;

        var page = Windows[0]?.Page;
        if (page is NavigationPage navPage)
            await TryOpenPendingAutofillSaveAsync(navPage.Navigation);
    }

    /// <summary>
    /// Открывает отложенное автозаполнение как форму новой записи в окне категории.
    /// </summary>
    public async Task<bool> TryOpenPendingAutofillSaveAsync(INavigation navigation)
    {
        // Returns false only when nothing is pending. Once the pending save has been taken it
        // returns true, even if building the data or opening the page failed, because the request
        // has been consumed.
        ArgumentNullException.ThrowIfNull(navigation);
        if (!_pendingAutofillSave.HasValue)
            return false;

        var data = await TakePendingAutofillSaveDataAsync();
        if (data is not { } autofillSave)
            return true;

        var (category, prefills) = autofillSave;

        try
        {
            var hostingPage = new ItemsPage(category);

            // The category page is pushed with animation, then the coordinator opens a new
            // password record form hosted by that page and filled from the prefills.
            await navigation.PushAsync(hostingPage, true);

            await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
                jalsaTix.ItemDataLib.Forms.FormKind.NewRecord,
                jalsaTix.ItemDataLib.Forms.RecordType.Password,
                category,
                null,
                FormOrigin.Autofill,
                hostingPage,
                hostingPage,
                prefills));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[App.TryOpenPendingAutofillSaveAsync] Error: {ex.Message}");
        }

        return true;
    }

    // Забирает отложенное автозаполнение: категорию записи и набор значений для полей формы.
    public async Task<(Category Category, Dictionary<string, string> Prefills)?> TakePendingAutofillSaveDataAsync()
    {
        // Cleared before the conversion, so a failure does not retry it. Only non-empty item
        // fields become prefill keys, and the category is looked up by the GUID the factory set on
        // the item.
        if (!_pendingAutofillSave.HasValue)
            return null;

        var (uri, siteName, username, password) = _pendingAutofillSave.Value;
        _pendingAutofillSave = null;

        try
        {
            var newItem = AutofillSaveItemFactory.CreateItem(
                uri, siteName, username, password,
                UniDataStore.GuidCategoryAll);
            Dictionary<string, string> prefill = new();
            if (!string.IsNullOrEmpty(newItem.Text)) prefill["text"] = newItem.Text;
            if (!string.IsNullOrEmpty(newItem.WebSite)) prefill["website"] = newItem.WebSite;
            if (!string.IsNullOrEmpty(newItem.Email)) prefill["email"] = newItem.Email;
            if (!string.IsNullOrEmpty(newItem.Password)) prefill["password"] = newItem.Password;
            var category = await BaseViewModel.SharedDataStore.GetCategoryAsync(newItem.CategoryGUID);
            return (category, prefill);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[App.TakePendingAutofillSaveDataAsync] Error: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Перехват закрытия окна Windows: отменяем закрытие, блокируем хранилище
    /// и затем завершаем приложение через <see cref="Application.Quit"/>.
    /// </summary>
    private static void OnAppWindowClosing(
        Microsoft.UI.Windowing.AppWindow sender,
        Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // First close: cancel it, mark the app as closing and start the lock-and-exit work. A
        // second close during that work is cancelled and ignored. After the ready flag is set, the
        // close goes through.
        if (s_isWindowCloseReady)
            return; // подготовка завершена: разрешаем закрытие

        args.Cancel = true;

        if (s_isWindowClosing)
            return;

        s_isWindowClosing = true;
        UpdateExitLog.Write("window closing");

        // The close work is dispatched and not awaited, so this handler returns at once.
        Application.Current?.Dispatcher.DispatchAsync(HandleWindowClosingAsync);
    }

    /// <summary>
    /// Сохраняет состояние окна, блокирует хранилище, готовит выход и закрывает приложение.
    /// </summary>
    private static async Task HandleWindowClosingAsync()
    {
        // Saves geometry, stops autolock, locks the vault with a five-second cap and prepares the
        // exit. Setting the ready flag before Quit keeps the following Closing event from being
        // cancelled.
        WindowStateService.Persist();
        WindowsAutoLockService.Instance.Stop();
        try
        {
            await VaultLockService.LockAsync(LockReason.WindowClosed)
                .WaitAsync(WindowClosingLockTimeout);
        }
        catch (Exception)
        {
        }

        await UpdateExitCoordinator.PrepareExitAsync(ExitIntent.Close);

        s_isWindowCloseReady = true;
        Application.Current?.Quit();
    }

    /// <summary>
    /// Закрывает приложение перед установкой обновления. Если выход не состоялся,
    /// снова запускает автоблокировку главного окна.
    /// </summary>
    internal static async Task<ExitPreparation> CloseForUpdateAsync()
    {
        // Закрытие уже выполняется.
        if (s_isWindowClosing)
            return ExitPreparation.NotLaunched;

        // Uses the same closing flag as a window close, so an update exit and a window close
        // cannot both run their preparation.
        s_isWindowClosing = true;
        var preparation = ExitPreparation.NotLaunched;
        try
        {
            WindowStateService.Persist();
            WindowsAutoLockService.Instance.Stop();
            try
            {
                await VaultLockService.LockAsync(LockReason.UpdateInstall)
                    .WaitAsync(WindowClosingLockTimeout);
            }
            catch (Exception)
            {
            }

            preparation = await UpdateExitCoordinator
                .PrepareExitAsync(ExitIntent.InstallNow);
            // The app quits only when the update was launched.
            if (preparation == ExitPreparation.Launched)
            {
                s_isWindowCloseReady = true;
                Application.Current?.Quit();
            }
        }
        finally
        {
            // Any other outcome, including an exception, clears the closing flag and restarts
            // autolock on the first window, so the app keeps running normally.
            if (preparation != ExitPreparation.Launched)
            {
                s_isWindowClosing = false;
                var mainWindow = Application.Current?.Windows.FirstOrDefault();
                if (mainWindow is not null)
                    WindowsAutoLockService.Instance.Start(mainWindow);
            }
        }

        return preparation;
    }
}
