/*
 * Drives a page's account button. It checks three sign-in sources (the email session, Google
 * tokens and VK ID tokens). When any is present, a click shows a sign-out confirmation; otherwise
 * it opens the account window to start a sign-in. Google and VK ID sign-ins are launched here and
 * finish in event handlers, which save tokens and then call CompleteLoginAsync, while email
 * sign-in arrives already done from the account window. CompleteLoginAsync runs the server login
 * and subscription sync, may offer account linking or merging, and its finally block releases
 * OAuth listeners and refreshes the button. After sign-in or sign-out the controller finds the
 * main, category and settings pages to refresh their own buttons.
 */
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.TBankPayment;
using jalsaTix.Services.Vault;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Subscriptions;
using jalsaTix.Views;
using jalsaTix.Views.Account;
using jalsaTix.Views.Popups;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Exposes the controller a page owns, so that code holding the page can reach that page's account
/// button.
/// </summary>
public interface IAuthButtonHost
{
    AuthButtonController AuthController { get; }
}

/// <summary>
/// Контроллер кнопки аккаунта (вход через VK ID / Google)
/// </summary>
public sealed class AuthButtonController
{
	/// <summary>
	/// Page that owns the button. Popups are shown and modal pages pushed on it, and the search for
	/// the main, category and settings pages starts from it.
	/// </summary>
	private readonly Page _page;
	/// <summary>
	/// Prefix written in brackets at the start of each debug log line.
	/// </summary>
	private readonly string _logTag;
	/// <summary>
	/// Receives the new loading flag from SetAuthButtonLoading, so the page can show or hide its
	/// busy state.
	/// </summary>
	private readonly Action<bool> _setLoadingCallback;
	/// <summary>
	/// Receives the AuthUiState built by UpdateAuthButtonAsync; the page decides how to render it.
	/// </summary>
	private readonly Func<AuthUiState, Task> _updateUiCallback;
	/// <summary>
	/// Set while a Google sign-in attempt is running. Null makes OnGoogleDeepLinkCallback ignore
	/// any callback that arrives.
	/// </summary>
	private OAuthService? _googleAuthService;
	/// <summary>
	/// Detaches the deep-link handler from the app. It is invoked and cleared when the callback
	/// arrives or on cleanup, so the handler stays attached at most once per attempt.
	/// </summary>
	private Action? _unsubscribeGoogleCallback;
	/// <summary>
	/// Created lazily by StartVKAuth and reused across launches until CleanupVKAuthState drops it.
	/// </summary>
	private VKIDAuthLauncher? _vkAuthLauncher;

	/// <summary>
	/// Инициализация контроллера
	/// </summary>
	/// <param name="page">Страница-владелец кнопки</param>
	/// <param name="logTag">Тег для логов</param>
	/// <param name="setLoadingCallback">Колбэк установки состояния загрузки</param>
	/// <param name="updateUiCallback">Колбэк обновления UI после входа/выхода</param>
	public AuthButtonController(
		Page page,
		string logTag,
		Action<bool> setLoadingCallback,
		Func<AuthUiState, Task> updateUiCallback)
	{
		// Only stores the arguments. Nothing is shown until UpdateAuthButtonAsync is called.
		_page = page;
		_logTag = logTag;
		_setLoadingCallback = setLoadingCallback;
		_updateUiCallback = updateUiCallback;
	}

	/// <summary>
	/// Флаг: идёт процесс авторизации
	/// </summary>
	public bool IsAuthInProgress { get; private set; }

	/// <summary>
	/// Установка состояния загрузки кнопки авторизации
	/// </summary>
	public void SetAuthButtonLoading(bool isLoading)
	{
		// This flag gates OnAuthClickedAsync: while it is true, further clicks return at once.
		IsAuthInProgress = isLoading;
		_setLoadingCallback(isLoading);
	}

	/// <summary>
	/// Проверка авторизации (без обновления UI)
	/// </summary>
	/// <returns>Авторизован ли пользователь</returns>
	public async Task<bool> IsAnyAuthenticatedAsync()
	{
		// Sources are checked in the order email, Google, VK ID, stopping at the first positive
		// one. Later storages are not read once an earlier one reports a sign-in.
		var isEmailAuth = await TalvetecSession.IsAuthenticatedAsync();
		if (isEmailAuth)
		{
			return true;
		}

		var isGoogleAuth = await GoogleTokenStorage.IsAuthenticatedAsync();
		// The || short-circuits, so VK ID storage is read only when Google is not signed in.
		return isGoogleAuth || await VKIDTokenStorage.IsAuthenticatedAsync();
	}

	/// <summary>
	/// Обновление состояния кнопки авторизации
	/// </summary>
	public async Task UpdateAuthButtonAsync()
	{
		// All three sources are read even if one is positive, because AuthUiState carries each
		// flag separately; Google and VK ID can both be true at once.
		var isEmailAuth = await TalvetecSession.IsAuthenticatedAsync();
		var isGoogleAuth = await GoogleTokenStorage.IsAuthenticatedAsync();
		var isVKAuth = await VKIDTokenStorage.IsAuthenticatedAsync();

		// The email follows the same priority: email session, then Google, then VK ID. With only
		// Google and VK ID signed in it shows Google's cached email. With nothing signed in it
		// still reads VK ID's cache.
		var authMethodEmail = isEmailAuth
			? TalvetecSession.GetCachedLoginEmail()
			: isGoogleAuth
				? GoogleUserInfoService.GetCachedEmail()
				: VKIDUserInfoStorage.GetCachedEmail();

		var state = new AuthUiState(isGoogleAuth, isVKAuth, isEmailAuth, authMethodEmail);
		// Rendering is left to the page callback; this method touches no controls itself.
		await _updateUiCallback(state);
	}

	/// <summary>
	/// Обработчик нажатия кнопки авторизации
	/// </summary>
	/// <param name="returnFocusTo">Куда вернуть фокус из окна аккаунт-профиля</param>
	public async Task OnAuthClickedAsync(VisualElement? returnFocusTo = null)
	{
		// Drops the click while a sign-in is running, so a second tap cannot start a parallel flow
		// or open the sign-out dialog mid-login.
		if (IsAuthInProgress)
		{
			return;
		}

		var isEmailAuth = await TalvetecSession.IsAuthenticatedAsync();
		var isGoogleAuth = await GoogleTokenStorage.IsAuthenticatedAsync();
		var isVKAuth = await VKIDTokenStorage.IsAuthenticatedAsync();

		// One source is enough to count as signed in. The click then leads to sign-out, and to the
		// account window only when all three are absent.
		var isAuthenticated = isEmailAuth || isGoogleAuth || isVKAuth;

		if (isAuthenticated)
		{
			var email = isEmailAuth
				? TalvetecSession.GetCachedLoginEmail()
				: isGoogleAuth
					? GoogleUserInfoService.GetCachedEmail()
					: VKIDUserInfoStorage.GetCachedEmail();

			// Falls back to a generic user name when the cached email is null, empty or
			// whitespace, so the message never shows a blank name.
			var userName = string.IsNullOrWhiteSpace(email)
				? AppResource.AuthUserName
				: email;
			var confirmPopup = new ConfirmationPopup(
				AppResource.AuthDisconnectTitle,
				string.Format(AppResource.AuthDisconnectMessage, userName),
				ConfirmationPopup.ConfirmationType.Question,
				AppResource.AuthDisconnectConfirm,
				AppResource.AuthDisconnectCancel,
				focusCancelByDefault: false);
			// Awaiting the popup waits until it closes; the user's choice is then read from
			// ConfirmResult.
			await _page.ShowPopupAsync(confirmPopup);
			var result = confirmPopup.ConfirmResult;

			if (result)
			{
				// The subscription sync service logs out on the server before any local
				// credentials are removed.
				var svc = new SubscriptionSyncService();
				await svc.LogoutAsync();

				if (isEmailAuth)
				{
					// A failed server logout is swallowed so the local sign-out always goes ahead.
					// When nothing is stored, stored?.RefreshToken passes null.
					try
					{
						var stored = await TalvetecSession.Store.LoadAsync();
						await TalvetecSession.ApiClient.LogoutAsync(stored?.RefreshToken);
					}
					catch (Exception)
					{
						// сервер недоступен — всё равно чистим локально
					}
					await TalvetecSession.ClearAsync();
					AnalyticsService.TrackAuthLogout("email");
				}

				// Очищаем токены и состояние
				if (isGoogleAuth)
				{
					// Each source that was signed in is cleared in turn, so signing out with
					// Google and VK ID both present removes both.
					GoogleTokenStorage.ClearTokens();
					GoogleUserInfoService.ClearCachedUserInfo();
					AnalyticsService.TrackAuthLogout("google");
				}

				if (isVKAuth)
				{
					await VKIDAuthService.LogoutAsync();
					AnalyticsService.TrackAuthLogout("vk");
				}

				// Runs once after all present sources are cleared, so analytics no longer ties
				// events to this user.
				AnalyticsService.SetUserId(null);

				// When IsTALVETECSubscription reports true, the subscription is switched off, the
				// change is sent through this page and the subscription view is checked again.
				if (jalsaTix.Subscriptions.Subscriptions.Instance.IsTALVETECSubscription())
				{
					jalsaTix.Subscriptions.Subscriptions.Instance.SubscriptionOff();
					jalsaTix.Subscriptions.Subscriptions.Instance.SendUpdateSubscription(_page);

					await SubscriptionView.CheckAndShowSubscription(null);
				}

				// Обновляем UI
				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					// Post-sign-out UI work runs on the main thread because it changes the
					// selected tab and pushes a modal page.
					SetAuthButtonLoading(false);
					await UpdateAuthButtonAsync();

					// После выхода не на виду личный кабинет - возвращаем на главный экран
					var mainPage = FindMainPage();

					// The Count check guards the index into Children.
					if (mainPage is not null && mainPage.Children.Count > 0)
					{
						// Устанавливаем за категориями
						mainPage.CurrentPage = mainPage.Children[0];
					}

					// Обновляем состояние кнопки аккаунта на странице категорий (дочерняя модальная страница)
					var categoryPage = FindCategoryPage();
					// The != _page check skips the page this controller has just refreshed.
					// Because AuthController?. can yield a null task, the code falls back to a
					// completed task.
					if (categoryPage is not null && categoryPage != _page)
					{
						categoryPage.AuthController?.SetAuthButtonLoading(false);
						await (categoryPage.AuthController?.UpdateAuthButtonAsync() ?? Task.CompletedTask);
					}

					// Обновляем состояние кнопки аккаунта на странице настроек (вкладка главного экрана)
					var settingsPage = FindSettingsPage();
					// The same skip applies to the settings page, so its button is not refreshed
					// twice.
					if (settingsPage is not null && settingsPage != _page)
					{
						settingsPage.AuthController?.SetAuthButtonLoading(false);
						await settingsPage.AuthController?.UpdateAuthButtonAsync();
					}

					// IsVisible keeps a second welcome page from being pushed when one is already
					// shown.
					if (!WelcomeAuthPage.IsVisible)
					{
						// Показываем незакрываемую страницу авторизации
						var welcomePage = new WelcomeAuthPage(true);
						// Runs when the welcome page closes. The pages are looked up again at that
						// point instead of reusing the ones found above.
						welcomePage.OnClosed += async (_, _) =>
						{
							var mainPageForSync = FindMainPage();

							if (mainPageForSync is not null && mainPageForSync.Children.Count > 0)
							{
								// Устанавливаем за категориями
								mainPageForSync.CurrentPage = mainPageForSync.Children[0];
							}

							// Запускаем синхронизацию после входа
							var categoryPage2 = FindCategoryPage();
							// The category page is preferred as the sync host and
							// PostLoginSubscriptionSync.FindHost is the fallback. When neither
							// gives a host, only the subscription view is checked.
							var syncHost = (IPostLoginSyncHost?)categoryPage2 ?? PostLoginSubscriptionSync.FindHost(_page);

							if (syncHost is not null)
							{
								await syncHost.RunPostLoginSyncAndRefreshAsync(false);
							}
							else
							{
								// Проверяем и отображаем информацию о текущей подписке
								await SubscriptionView.CheckAndShowSubscription(null, false);
							}

							// Обновляем состояние кнопки аккаунта на странице настроек
							var settingsPage2 = FindSettingsPage();
							if (settingsPage2 is not null)
							{
								settingsPage2.AuthController?.SetAuthButtonLoading(false);
								await settingsPage2.AuthController?.UpdateAuthButtonAsync();
							}
						};
						// The welcome page goes onto the category page if found, else the main
						// page, else this controller's own page.
						var hostPage = (Page?)categoryPage ?? mainPage ?? _page;
						await hostPage.Navigation.PushModalAsync(welcomePage, false);
					}
				});
			}
		}
		else
		{
			// With no source signed in, the account window opens at its choice screen and its
			// result is routed below.
			var windowResult = await AccountWindowService.ShowAsync(_page, AccountWindowStart.Choice, returnFocusTo: returnFocusTo);
			await HandleAccountWindowResultAsync(windowResult);
		}
	}

	/// <summary>
	/// Маршрутизация результата окна аккаунт-профиля
	/// </summary>
	private async Task HandleAccountWindowResultAsync(AccountWindowResult windowResult)
	{
		// Result kinds not listed here fall through the switch, and nothing happens.
		switch (windowResult.Kind)
		{
			case AccountWindowResultKind.VkIdChosen:
				// While the vault is locked, the choice starts no sign-in and the button state is
				// left unchanged.
				if (!VaultLockService.IsLocked)
				{
					StartVKAuth();
				}
				break;
			case AccountWindowResultKind.GoogleChosen:
				if (!VaultLockService.IsLocked)
				{
					StartGoogleAuth();
				}
				break;
			case AccountWindowResultKind.EmailSignedIn:
				// A null email means there is nothing to complete, so the result is ignored.
				if (windowResult.Email is not null)
				{
					await CompleteEmailSignInAsync(windowResult.Email);
				}
				break;
		}
	}

	/// <summary>
	/// Очистка всех ресурсов авторизации (вызывается при закрытии страницы)
	/// </summary>
	public void CleanupAll()
	{
		// Detaches the OAuth event handlers so a closed page stops receiving callbacks; stored
		// tokens are left as they are.
		CleanupGoogleAuthState();
		CleanupVKAuthState();
	}

	/// <summary>
	/// Завершение входа по почте/паролю: предложение объединения через VK ID + вход и синхронизация
	/// </summary>
	private async Task CompleteEmailSignInAsync(EmailAuthResultDto result)
	{
		// Loading is turned off later, by the finally block in CompleteLoginAsync or by the catch
		// below.
		SetAuthButtonLoading(true);

		try
		{
			// The link suggestion is offered only when the server sent one and linking is enabled.
			if (result.LinkSuggestion is not null && await EmailAuthAvailability.IsLinkingEnabledAsync())
			{
				var suggestionPopup = new LinkSuggestionPopup();
				await _page.ShowPopupAsync(suggestionPopup);

				if (suggestionPopup.Result)
				{
					// Linking goes ahead only when VK ID authorization returns an account with a
					// non-empty access token. Otherwise login continues without linking.
					var vkAccount = await VkidLinkAuthorization.AuthorizeAsync();
					if (vkAccount is not null && !string.IsNullOrEmpty(vkAccount.AccessToken))
					{
						var addResult = await TalvetecSession.ApiClient.AddVkidAsync(vkAccount.AccessToken, "link_suggestion");
						if (addResult.IsSuccess)
						{
							// A merge_required answer opens the merge page and waits for it to
							// close before login continues; the merge outcome is not checked here.
							if (addResult.Value?.Result == "merge_required" && addResult.Value.Merge is not null)
							{
								var mergePage = new AccountMergePage(addResult.Value.Merge.MergeFlowId);
								await _page.Navigation.PushModalAsync(mergePage, false);
								await mergePage.ResultTask;
							}
						}
					}
				}
				else
				{
					try
					{
						// Declining informs the server. The inner catch keeps a network failure
						// from aborting the sign-in.
						await TalvetecSession.ApiClient.DismissLinkSuggestionAsync();
					}
					catch
					{
						// «отмена»/ошибка сети не блокируют вход
					}
				}
			}

			// Reached whether or not any linking happened.
			await CompleteLoginAsync("email");
		}
		catch (Exception ex)
		{
			// On an exception the email session is kept; only the button is reset and redrawn.
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Ошибка входа по почте/паролю: {ex.Message}");
			SetAuthButtonLoading(false);
			await UpdateAuthButtonAsync();
		}
	}

	/// <summary>
	/// Завершение процесса авторизации и синхронизации
	/// </summary>
	/// <param name="loginMethod">Выбранный при входе способ входа</param>
	/// <returns>true, если вход и синхронизация прошли успешно</returns>
	public async Task<bool> CompleteLoginAsync(string loginMethod)
	{
		// The finally block cannot see the return value, so it reads these two instead. They
		// change only on the success path.
		var authCompleted = false;
		var resumeSyncStatus = SyncStatus.Error;

		try
		{
			// A locked vault ends the attempt at once; finally still releases the OAuth listeners
			// and resets the button.
			if (VaultLockService.IsLocked)
			{
				return false;
			}

			var isLinkingEnabled = await EmailAuthAvailability.IsLinkingEnabledAsync();

			var syncService = new SubscriptionSyncService();
			var loginResult = await syncService.LoginAsync(true);

			// A pending link offer is handled before the result is judged, so a link or merge can
			// replace loginResult with a fresh login.
			if (isLinkingEnabled && loginResult.Status == LoginStatus.LinkOfferPending && loginResult.LinkOffer is not null)
			{
				// An empty string is passed when no VK ID access token is stored.
				var savedVkAccessToken = await VKIDTokenStorage.GetAccessTokenAsync() ?? string.Empty;
				var popup = new LinkOfferPopup(loginResult.LinkOffer.OfferId, loginResult.LinkOffer.MaskedEmail, savedVkAccessToken);
				await _page.ShowPopupAsync(popup);

				var linkResult = popup.Result;
				// A merge flow id opens the merge page and logs in again only if the merge
				// completed. A plain link logs in again. A dismissal logs in again with the offer
				// id. A null result keeps the pending status.
				if (linkResult?.MergeFlowId is Guid mergeFlowId)
				{
					var mergePage = new AccountMergePage(mergeFlowId);
					await _page.Navigation.PushModalAsync(mergePage, false);
					var mergeCompleted = await mergePage.ResultTask;
					if (mergeCompleted)
					{
						loginResult = await syncService.LoginAsync(true);
					}
				}
				else if (linkResult?.IsLinked == true)
				{
					loginResult = await syncService.LoginAsync(true);
				}
				else if (linkResult?.IsDismissed == true)
				{
					loginResult = await syncService.LoginAsync(true, loginResult.LinkOffer.OfferId);
				}
			}

			// Обработка результата входа
			if (loginResult.Status == LoginStatus.Failed)
			{
				// Only the credentials of the method used are dropped, so any other signed-in
				// source stays.
				if (loginMethod == "email")
				{
					await TalvetecSession.ClearAsync();
				}
				else if (loginMethod == "google")
				{
					GoogleTokenStorage.ClearTokens();
					GoogleUserInfoService.ClearCachedUserInfo();
					// Очищаем ресурсы при ошибке входа
					CleanupGoogleAuthState();
				}
				else if (loginMethod == "vk")
				{
					VKIDTokenStorage.ClearTokens();
					VKIDUserInfoStorage.ClearCachedUserInfo();
					// Очищаем ресурсы при ошибке входа
					CleanupVKAuthState();
				}

				// The reason string server_login_failed separates this case from exception and
				// auth-flow failures in analytics.
				AnalyticsService.TrackAuthLoginFailed(loginMethod, "server_login_failed");

				// Обновляем состояние
				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					SetAuthButtonLoading(false);
					await UpdateAuthButtonAsync();
				});

				// Отключаем подписку, привязанную к аккаунту
				if (jalsaTix.Subscriptions.Subscriptions.Instance.IsTALVETECSubscription())
				{
					// A failed login also switches off a subscription for which
					// IsTALVETECSubscription is true, then checks the subscription view again.
					jalsaTix.Subscriptions.Subscriptions.Instance.SubscriptionOff();
					jalsaTix.Subscriptions.Subscriptions.Instance.SendUpdateSubscription(_page);

					await SubscriptionView.CheckAndShowSubscription(null);
				}

				// The error popup comes after the button reset, so the button is already idle
				// while the message shows.
				await _page.ShowPopupAsync(new MessagePopup(
					AppResource.AuthErrorTitle,
					AppResource.AuthErrorMessage,
					MessagePopup.MessageType.Error));

				return false;
			}

			// Привязка отменена или сессия завершена на сервере — это не ошибка входа,
			// очищаем локальные токены.
			if (loginResult.Status == LoginStatus.IdentityUnlinked ||
				loginResult.Status == LoginStatus.SessionEnded)
			{
				// Only the local credentials of the method just used are dropped.
				if (loginMethod == "email")
				{
					await TalvetecSession.ClearAsync();
				}
				else if (loginMethod == "google")
				{
					GoogleTokenStorage.ClearTokens();
					GoogleUserInfoService.ClearCachedUserInfo();
					CleanupGoogleAuthState();
				}
				else if (loginMethod == "vk")
				{
					VKIDTokenStorage.ClearTokens();
					VKIDUserInfoStorage.ClearCachedUserInfo();
					CleanupVKAuthState();
				}

				// Unlike the Failed branch, no failure analytics, subscription change or error
				// popup follows; only the button is refreshed.
				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					SetAuthButtonLoading(false);
					await UpdateAuthButtonAsync();
				});

				return false;
			}

			// Success is tracked before the sync, so a later sync error still counts as a
			// successful login.
			AnalyticsService.TrackAuthLoginSuccess(loginMethod);

			var syncStatus = await syncService.SyncAsync();
			switch (syncStatus)
			{
				case SyncStatus.Error:
					// A sync error only shows a message. The method still goes on and returns
					// true.
					await _page.ShowPopupAsync(new MessagePopup(
						AppResource.SyncErrorTitle,
						AppResource.SyncErrorMessage,
						MessagePopup.MessageType.Error));
					break;
				case SyncStatus.SubscriptionMustBeUpdated:
					{
						// Обновление состояния подписки
						jalsaTix.Subscriptions.Subscriptions.Instance.SendUpdateSubscription(_page);
						break;
					}
				case SyncStatus.SubscriptionMustBeChecked:
					{
						// Проверить покупку по серверной базе данных

						// Регистрируем автоматическую синхронизацию
						SubscriptionSyncService.RegisterAutoSync();

						// Для восстановления неподтвержденной покупки
						if (_page is ISubscriptionPage subPage)
						{
							// Handlers are attached only when the owning page implements
							// ISubscriptionPage. The error handler unregisters auto sync again if
							// the subscription fails.
							jalsaTix.Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += subPage.OnEventInitBillingRuStoreSuccess;
							jalsaTix.Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
						}

						// Подтверждаем покупку
						await SubscriptionView.CheckAndShowSubscription(null);
						break;
					}
				default:
					break;
			}

			// An offer that came with any status other than LinkOfferPending is shown only after
			// the sync, because the pending case was already handled above.
			if (isLinkingEnabled && loginResult.LinkOffer is not null && loginResult.Status != LoginStatus.LinkOfferPending)
			{
				var savedVkAccessToken = await VKIDTokenStorage.GetAccessTokenAsync() ?? string.Empty;
				var popup = new LinkOfferPopup(loginResult.LinkOffer.OfferId, loginResult.LinkOffer.MaskedEmail, savedVkAccessToken);
				await _page.ShowPopupAsync(popup);

				var linkResult = popup.Result;
				if (linkResult?.MergeFlowId is Guid mergeFlowId)
				{
					var mergePage = new AccountMergePage(mergeFlowId);
					await _page.Navigation.PushModalAsync(mergePage, false);
					var mergeCompleted = await mergePage.ResultTask;
					if (mergeCompleted)
					{
						// After a link or completed merge, login and sync run again, and the new
						// status replaces the old one for the resume step. A dismissal here sends
						// nothing.
						await syncService.LoginAsync(true);
						syncStatus = await syncService.SyncAsync();
					}
				}
				else if (linkResult?.IsLinked == true)
				{
					await syncService.LoginAsync(true);
					syncStatus = await syncService.SyncAsync();
				}
			}

			// Reached only when every step finished without an exception.
			authCompleted = true;
			resumeSyncStatus = syncStatus;
			return true;
		}
		catch (Exception ex)
		{
			// Exceptions are logged and tracked, not rethrown, so the caller sees only false.
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Ошибка синхронизации после входа: {ex.Message}");
			AnalyticsService.TrackAuthLoginFailed(loginMethod, "exception");
			return false;
		}
		finally
		{
			// Выполняется всегда: и при успешном, и при неудачном входе —
			// отписываемся от слушателей OAuth и обновляем кнопку.
			if (loginMethod == "google")
			{
				// Cleanup is keyed on the method string, so an email login leaves any OAuth
				// listeners untouched.
				CleanupGoogleAuthState();
			}

			if (loginMethod == "vk")
			{
				CleanupVKAuthState();
			}

			// Some branches above have already reset the button; this repeats the reset for every
			// path, including early returns and exceptions.
			await MainThread.InvokeOnMainThreadAsync(async () =>
			{
				SetAuthButtonLoading(false);
				await UpdateAuthButtonAsync();
			});

			// The follow-up work below runs only after a fully successful login. A pending
			// purchase is resumed with the last sync status.
			if (authCompleted)
			{
				// Возобновление покупки, начатой до входа
				await MainThread.InvokeOnMainThreadAsync(() =>
					TBankPaymentHelper.ResumePendingPurchaseAfterAuthAsync(_page, resumeSyncStatus));

				// Обновляем страницу категорий после завершения синхронизации
				var categoryPage = FindCategoryPage();
				if (categoryPage is not null)
				{
					// The category refresh is started on the thread pool and not awaited, so this
					// method returns without waiting for it.
					_ = Task.Run(async () => await categoryPage.RunPostLoginSyncAndRefreshAsync());
				}

				// Обновляем состояние кнопки аккаунта на странице настроек после входа
				var settingsPage = FindSettingsPage();
				if (settingsPage is not null && settingsPage != _page)
				{
					// Also not awaited: the settings button refresh is queued to the main thread.
					_ = MainThread.InvokeOnMainThreadAsync(async () =>
					{
						settingsPage.AuthController?.SetAuthButtonLoading(false);
						await settingsPage.AuthController?.UpdateAuthButtonAsync();
					});
				}
			}
		}
	}

	/// <summary>
	/// Поиск страницы MainPage среди связанных страниц
	/// </summary>
	/// <returns>MainPage (основная страница приложения)</returns>
	private MainPage? FindMainPage()
	{
		// Если текущая страница - MainPage
		if (_page is MainPage mainPage)
		{
			// Search order is the page itself, then its parent, then the first window's root page,
			// either directly or inside a NavigationPage.
			return mainPage;
		}

		// Если родитель - MainPage
		if (_page.Parent is MainPage parentMainPage)
		{
			return parentMainPage;
		}

		if (_page?.Parent is MainPage secondParentMainPage)
		{
			return secondParentMainPage;
		}

		// Ищем в корневой странице приложения
		if (Application.Current?.Windows.Count > 0 &&
			Application.Current.Windows[0]?.Page is Page rootPage)
		{
			// Only the first window in Application.Current.Windows is examined.
			if (rootPage is MainPage rootMainPage)
			{
				return rootMainPage;
			}

			// NavigationPage содержит MainPage
			if (rootPage is NavigationPage navPage)
			{
				// CurrentPage is checked before RootPage, so a MainPage on top of the stack wins
				// over one at its bottom.
				if (navPage.CurrentPage is MainPage currentMainPage)
				{
					return currentMainPage;
				}
				if (navPage.RootPage is MainPage rootMainPageFromNav)
				{
					return rootMainPageFromNav;
				}
			}
		}

		// Callers treat null as "no main page" and skip the updates that need it.
		return null;
	}

	/// <summary>
	/// Поиск страницы CategoryPage среди связанных страниц
	/// </summary>
	/// <returns>CategoryPage (страница категорий)</returns>
	private CategoryPage? FindCategoryPage()
	{
		// Если текущая страница - CategoryPage
		if (_page is CategoryPage categoryPage)
		{
			return categoryPage;
		}

		// Ищем CategoryPage в дочерних страницах MainPage
		var mainPage = FindMainPage();

		// Apart from the page itself, a category page is found only as a direct child of the main
		// page.
		if (mainPage is null)
		{
			return null;
		}

		// Returns the first CategoryPage among the children in order, or null when there is none.
		return mainPage.Children.OfType<CategoryPage>().FirstOrDefault();
	}

	/// <summary>
	/// Поиск страницы SettingsPage среди связанных страниц
	/// </summary>
	/// <returns>SettingsPage (страница настроек/аккаунта)</returns>
	private SettingsPage? FindSettingsPage()
	{
		// Если текущая страница - SettingsPage
		if (_page is SettingsPage settingsPage)
		{
			return settingsPage;
		}

		// Ищем SettingsPage в дочерних страницах MainPage
		var mainPage = FindMainPage();
		if (mainPage is null)
		{
			return null;
		}

		// Same lookup as for the category page: the first SettingsPage child, or null.
		return mainPage.Children.OfType<SettingsPage>().FirstOrDefault();
	}

	/// <summary>
	/// Запуск авторизации через Google
	/// </summary>
	private async void StartGoogleAuth()
	{
		// Loading is set before any setup, so clicks during setup and while the browser is open
		// are ignored.
		SetAuthButtonLoading(true);

		try
		{
			var googleConfig = new GoogleAuthConfig();
			var oauthConfig = googleConfig.ToOAuthConfig();

			// Each attempt builds a new OAuth service that replaces the field. Its Completed and
			// Failed events drive the rest of the flow.
			_googleAuthService = new OAuthService(oauthConfig);

			_googleAuthService.AuthorizationCompleted += OnGoogleAuthCompleted;
			_googleAuthService.AuthorizationFailed += OnGoogleAuthFailed;

			var authUrl = _googleAuthService.BuildAuthorizationUrl();

			if (Microsoft.Maui.Controls.Application.Current is App app)
			{
				// Any earlier deep-link handler is removed first, so a repeated start leaves a
				// single subscription.
				_unsubscribeGoogleCallback?.Invoke();
				app.GoogleAuthCallbackReceived += OnGoogleDeepLinkCallback;
				_unsubscribeGoogleCallback = () => app.GoogleAuthCallbackReceived -= OnGoogleDeepLinkCallback;
			}

			// The method ends once the browser opens. The result arrives later through the app's
			// deep-link event, and the button stays loading until a handler resets it.
			await Browser.Default.OpenAsync(new Uri(authUrl), BrowserLaunchMode.SystemPreferred);
		}
		catch (Exception ex)
		{
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Ошибка при запуске Google Auth: {ex.Message}");
			SetAuthButtonLoading(false);
			await UpdateAuthButtonAsync();
			CleanupGoogleAuthState();
		}
	}

	/// <summary>
	/// Запуск авторизации через VK ID
	/// </summary>
	private void StartVKAuth()
	{
		SetAuthButtonLoading(true);

		try
		{
			// Создаем launcher, если его еще нет
			if (_vkAuthLauncher is null)
			{
				// Handlers are attached only when the launcher is first created, so repeated
				// launches do not stack them.
				_vkAuthLauncher = new VKIDAuthLauncher();

				// Подписываемся на events
				_vkAuthLauncher.AuthorizationCompleted += OnVKAuthCompleted;
				_vkAuthLauncher.AuthorizationFailed += OnVKAuthFailed;
			}

			// Запускаем попытку входа
			_vkAuthLauncher.Launch();
		}
		catch (Exception ex)
		{
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Ошибка при запуске VK ID Auth: {ex.Message}");

			// Очищаем токены
			VKIDTokenStorage.ClearTokens();
			VKIDUserInfoStorage.ClearCachedUserInfo();

			SetAuthButtonLoading(false);
			// The update is started without awaiting because this method is synchronous.
			_ = UpdateAuthButtonAsync();
			CleanupVKAuthState();
		}
	}

	/// <summary>
	/// Обработка callback'а Google авторизации из deep link
	/// </summary>
	private async void OnGoogleDeepLinkCallback(object? sender, string callbackUri)
	{
		// A callback that arrives when no Google attempt is active is ignored.
		if (_googleAuthService is null)
		{
			return;
		}

		// The handler detaches itself before processing, so a second callback for the same attempt
		// is not handled.
		_unsubscribeGoogleCallback?.Invoke();
		_unsubscribeGoogleCallback = null;

		// The two resource strings are the messages for a missing code and for a flow that was
		// never started. The service then raises either Completed or Failed.
		await _googleAuthService.HandleCallbackAsync(callbackUri, AppResource.GoogleAuthCodeNotFound, AppResource.GoogleAuthFlowNotStarted);
	}

	/// <summary>
	/// Обработка успешной авторизации через Google
	/// </summary>
	private async void OnGoogleAuthCompleted(object? sender, OAuthTokenResponse tokenResponse)
	{
		try
		{
			// Сохраняем токены
			await GoogleTokenStorage.SaveTokensAsync(tokenResponse);
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Google токены сохранены");

			// Получаем информацию о пользователе
			var userInfoService = new GoogleUserInfoService();
			// When no user info comes back, userInfo?. gives null for photo, name and email alike.
			var userInfo = await userInfoService.GetUserInfoAsync(tokenResponse.AccessToken);
			GoogleUserInfoService.CachePhotoUrl(userInfo?.Picture);
			GoogleUserInfoService.CacheName(userInfo?.Name);
			GoogleUserInfoService.CacheEmail(userInfo?.Email);

			// Выполняем вход и синхронизацию
			await CompleteLoginAsync("google");
		}
		catch (Exception ex)
		{
			// Tokens saved above are not removed on this path; only the listeners are released and
			// the button reset.
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Ошибка обработки результата авторизации: {ex.Message}");
			AnalyticsService.TrackAuthLoginFailed("google", "token_exchange_failed");
			CleanupGoogleAuthState();

			await MainThread.InvokeOnMainThreadAsync(async () =>
			{
				SetAuthButtonLoading(false);
				await UpdateAuthButtonAsync();
			});
		}
	}

	/// <summary>
	/// Обработка ошибки подписки
	/// </summary>
	private void OnEventSubscriptionError(object? sender, EventArgs eventArgs)
	{
		// Отменяем регистрацию автоматической синхронизации
		SubscriptionSyncService.UnregisterAutoSync();

		// Auto sync is unregistered first; the error is then passed on only when the owning page
		// implements ISubscriptionPage.
		if (_page is ISubscriptionPage subPage)
		{
			subPage.OnEventSubscriptionError(sender, eventArgs);
		}
	}

	/// <summary>
	/// Обработка сбоя авторизации через Google
	/// </summary>
	private async void OnGoogleAuthFailed(object? sender, string errorMessage)
	{
		System.Diagnostics.Debug.WriteLine($"[{_logTag}] Google авторизация завершилась с ошибкой: {errorMessage}");

		// Очищаем токены и состояние
		GoogleTokenStorage.ClearTokens();
		GoogleUserInfoService.ClearCachedUserInfo();
		AnalyticsService.TrackAuthLoginFailed("google", "auth_flow_failed");

		// Listeners are released before the popup, so the attempt is fully closed while the error
		// is on screen.
		CleanupGoogleAuthState();

		// Обновляем состояние
		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			SetAuthButtonLoading(false);
			await UpdateAuthButtonAsync();
		});

		// The popup shows the error text exactly as the OAuth service reported it.
		await _page.ShowPopupAsync(new MessagePopup(AppResource.AuthErrorTitle, errorMessage, MessagePopup.MessageType.Error));
	}

	/// <summary>
	/// Обработка успешной авторизации через VK ID
	/// </summary>
	private async void OnVKAuthCompleted(object? sender, OAuthTokenResponse tokenResponse)
	{
		try
		{
			// Tokens are saved first so that the profile fetch and the login can use them.
			await VKIDTokenStorage.SaveTokensAsync(tokenResponse);
			// Подтягиваем профиль VK ID (email/имя)
			await VKIDAuthService.TryUpdateCachedUserDataAsync();

			// Выполняем вход и синхронизацию
			await CompleteLoginAsync("vk");
		}
		catch (Exception ex)
		{
			// As with Google, tokens already saved are kept on this path; only the launcher is
			// dropped.
			System.Diagnostics.Debug.WriteLine($"[{_logTag}] Ошибка обработки результата авторизации: {ex.Message}");
			AnalyticsService.TrackAuthLoginFailed("vk", "token_exchange_failed");

			// Очищаем ресурсы
			CleanupVKAuthState();

			await MainThread.InvokeOnMainThreadAsync(async () =>
			{
				SetAuthButtonLoading(false);
				await UpdateAuthButtonAsync();
			});
		}
	}

	/// <summary>
	/// Обработка сбоя авторизации через VK ID
	/// </summary>
	private async void OnVKAuthFailed(object? sender, string errorMessage)
	{
		System.Diagnostics.Debug.WriteLine($"[{_logTag}] VK ID авторизация завершилась с ошибкой: {errorMessage}");

		// Очищаем токены и состояние
		VKIDTokenStorage.ClearTokens();
		VKIDUserInfoStorage.ClearCachedPhotoUrl();
		VKIDUserInfoStorage.ClearCachedName();
		VKIDUserInfoStorage.ClearCachedEmail();
		AnalyticsService.TrackAuthLoginFailed("vk", "auth_flow_failed");

		CleanupVKAuthState();

		// Обновляем состояние
		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			SetAuthButtonLoading(false);
			await UpdateAuthButtonAsync();
		});

		// The popup shows the error text exactly as the launcher reported it.
		await _page.ShowPopupAsync(new MessagePopup(AppResource.AuthErrorTitle, errorMessage, MessagePopup.MessageType.Error));
	}

	/// <summary>
	/// Очистка состояния Google OAuth
	/// </summary>
	private void CleanupGoogleAuthState()
	{
		// Every step checks for null, so calling this again after a cleanup does nothing.
		_unsubscribeGoogleCallback?.Invoke();
		_unsubscribeGoogleCallback = null;

		if (_googleAuthService is not null)
		{
			_googleAuthService.AuthorizationCompleted -= OnGoogleAuthCompleted;
			_googleAuthService.AuthorizationFailed -= OnGoogleAuthFailed;
			_googleAuthService = null;
		}
	}

	/// <summary>
	/// Очистка состояния VK ID OAuth
	/// </summary>
	private void CleanupVKAuthState()
	{
		// Dropping the launcher makes the next StartVKAuth build a new one and attach fresh
		// handlers.
		if (_vkAuthLauncher is not null)
		{
			_vkAuthLauncher.AuthorizationCompleted -= OnVKAuthCompleted;
			_vkAuthLauncher.AuthorizationFailed -= OnVKAuthFailed;
			_vkAuthLauncher = null;
		}
	}
}
