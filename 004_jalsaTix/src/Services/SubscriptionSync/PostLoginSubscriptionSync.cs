using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using jalsaTix.Models;
using jalsaTix.Services.Auth;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Subscriptions;
using jalsaTix.Views;
using MainThread = Microsoft.Maui.ApplicationModel.MainThread;

namespace jalsaTix.Services.SubscriptionSync;

/// <summary>
/// Оркестрация этапа после фактического входа пользователя: серверный login → клиентская синхронизация
/// подписки.
/// </summary>
public static class PostLoginSubscriptionSync
{
	/// <summary>
	/// Выполняет серверный login и синхронизацию подписки после входа.
	/// При isAppLaunch=true отправляет событие аналитики app_launch с auth_method.
	/// При неудачном входе обновляет кнопку входа (AuthButtonController).
	/// </summary>
	/// <returns>
	/// <c>true</c> — вход на бэкенде завершился успешно (продолжать обычный старт и показ контента);
	/// <c>false</c> — вход на бэкенде не выполнен (сессия завершена сервером, сетевая ошибка или сбой);
	/// вызывающая сторона должна вернуться в исходное состояние.
	/// </returns>
	public static async Task<bool> RunAsync(Page page, AuthButtonController authController, bool isAppLaunch, Action subscribeBillingHandlers)
	{
		var subscriptions = jalsaTix.Subscriptions.Subscriptions.Instance;

		if (isAppLaunch)
		{
			// Only google, vkid and email map to named methods; any other stored value, including
			// T-ID sign-in, is reported as "none".
			var activeMethod = await AuthState.GetActiveLoginMethodAsync();
			var authMethod = activeMethod switch
			{
				"google" => "google",
				"vkid" => "vk",
				"email" => "email",
				_ => "none"
			};
			AnalyticsService.TrackAppLaunchWithAuth(authMethod);
		}

		// Server login runs before any subscription sync; every non-success status below returns
		// early, so SyncAsync runs only after a successful backend login.
		var loginResult = await new SubscriptionSyncService().LoginAsync();
		var loginStatus = loginResult.Status;

		// Сервер сообщил о завершении сессии или отвязке аккаунта: обработка передаётся AuthSessionEndedHandler.
		if (loginStatus == LoginStatus.SessionEnded || loginStatus == LoginStatus.IdentityUnlinked)
		{
			Trace.WriteLine($"[PostLoginSubscriptionSync] Server login session ended: {loginStatus}");
			await AuthSessionEndedHandler.HandleAsync(loginStatus, page);
			await RefreshAuthButtonAsync(authController);
			return false;
		}

		// Сетевая ошибка (офлайн / недоступен сервер): локальная сессия сохраняется для офлайн-работы (EC-EA-36),
		// состояние подписки здесь не сбрасывается.
		if (loginStatus == LoginStatus.NetworkError)
		{
			Trace.WriteLine("[PostLoginSubscriptionSync] Server login network error (keeping session for offline use, EC-EA-36)");
			await RefreshAuthButtonAsync(authController);
			return false;
		}

		// Сбой серверного входа: локальные токены очищаются, подписка отключается.
		if (loginStatus == LoginStatus.Failed)
		{
			Trace.WriteLine("[PostLoginSubscriptionSync] Server login failed");
			// On a hard failure only the Google and VK ID caches are cleared here, then the auth
			// controller drops the rest of its state.
			GoogleTokenStorage.ClearTokens();
			GoogleUserInfoService.ClearCachedUserInfo();
			VKIDTokenStorage.ClearTokens();
			VKIDUserInfoStorage.ClearCachedUserInfo();
			authController.CleanupAll();

			// The subscription is switched off and the view refreshed only when the user currently
			// has the TALVETEC subscription.
			if (subscriptions.IsTALVETECSubscription())
			{
				subscriptions.SubscriptionOff();
				subscriptions.SendUpdateSubscription(page);
				await SubscriptionView.CheckAndShowSubscription(null, true);
			}

			await RefreshAuthButtonAsync(authController);
			return false;
		}

		// A new sync service instance is created for the sync step; it shares no state with the
		// one used for login.
		var service = new SubscriptionSyncService();
		var status = await service.SyncAsync();

		switch (status)
		{
			case SyncStatus.SubscriptionMustBeUpdated:
				subscriptions.SendUpdateSubscription(page);
				break;

			// For this status the update is sent first, then auto-sync and billing handlers are
			// registered before the subscription view is checked.
			case SyncStatus.SubscriptionMustBeChecked:
				subscriptions.SendUpdateSubscription(page);
				SubscriptionSyncService.RegisterAutoSync();
				subscribeBillingHandlers();
				await SubscriptionView.CheckAndShowSubscription(null, true);
				break;

			// Sync errors are ignored on purpose: the backend login already succeeded, so the
			// method still returns true.
			case SyncStatus.Error:
				// Ошибка синхронизации игнорируется
				break;

			case SyncStatus.Success:
				break;
		}

		return true; // Успешный вход на бэкенде
	}

	/// <summary>
	/// Ищет страницу-хост синхронизации после входа: саму страницу, если она реализует
	/// <see cref="IPostLoginSyncHost"/>, иначе вкладку CategoryPage главной страницы (MainPage) —
	/// переданной или корневой страницы окна приложения.
	/// </summary>
	public static IPostLoginSyncHost? FindHost(Page page)
	{
		// Страница сама является хостом.
		if (page is IPostLoginSyncHost host)
		{
			return host;
		}

		// A page nested inside MainPage is accepted through its parent, and the first CategoryPage
		// child becomes the host.
		var mainPage = page as MainPage ?? page?.Parent as MainPage;
		if (mainPage != null)
		{
			return mainPage.Children.OfType<CategoryPage>().FirstOrDefault();
		}

		// As a fallback the first window's root page is used, unwrapping a NavigationPage to reach
		// its root page.
		var root = Application.Current?.Windows.FirstOrDefault()?.Page;
		if (root is NavigationPage navigationPage)
		{
			root = navigationPage.RootPage;
		}

		return root is IPostLoginSyncHost rootHost
			? rootHost
			: root is MainPage rootMainPage
				? rootMainPage.Children.OfType<CategoryPage>().FirstOrDefault()
				: null;
	}

	/// <summary>
	/// Обновляет UI-кнопки входа (имя/иконка аккаунта) на главном потоке.
	/// </summary>
	private static Task RefreshAuthButtonAsync(AuthButtonController authController)
		=> MainThread.InvokeOnMainThreadAsync(async () =>
		{
			authController.SetAuthButtonLoading(false);
			await authController.UpdateAuthButtonAsync();
		});
}
