/*
 * Resets the app to a signed-out state when a TalvetecSession ends. Initialize hooks
 * OnTalvetecSessionEnded to TalvetecSession.SessionEnded, and the handler passes a LoginStatus to
 * HandleAsync, which callers may also invoke directly. HandleAsync clears local auth and
 * subscription state. On the main thread it then warns the user, selects the first tab, refreshes
 * auth buttons and pushes a welcome modal. A shared semaphore lets only one HandleAsync run at a
 * time.
 */
using System.Linq;
using System.Net.Http.Json;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib;
using jalsaTix.Resources;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.Subscriptions;
using jalsaTix.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.EmailAuth
{
	/// <summary>
	/// Handles cleanup when an TalveTec session ends due to external events (e.g. device revocation).
	/// Ensures the UI reflects the unauthenticated state.
	/// </summary>
	public static class AuthSessionEndedHandler
	{
		/// <summary>
		/// Gate of size one that serializes HandleAsync calls: a second end event waits for the
		/// first one's cleanup and UI steps, though the welcome modal's OnClosed work runs later,
		/// outside it.
		/// </summary>
		private static readonly SemaphoreSlim s_lock = new(1, 1);
		private static bool s_isInitialized;

		/// <summary>
		/// Call once at app startup to subscribe to the SessionEnded event.
		/// </summary>
		public static void Initialize()
		{
			// Keeps repeated calls from attaching the handler twice, which would run the whole
			// cleanup twice per event.
			if (s_isInitialized)
				return;

			s_isInitialized = true;
			TalvetecSession.SessionEnded += OnTalvetecSessionEnded;
		}

		/// <summary>
		/// async void because it is an event handler, and HandleAsync catches its own exceptions.
		/// Any reason other than IdentityUnlinked maps to SessionEnded.
		/// </summary>
		private static async void OnTalvetecSessionEnded(AuthSessionEndReason reason)
		{
			await HandleAsync(reason == AuthSessionEndReason.IdentityUnlinked
					? jalsaTix.Services.SubscriptionSync.LoginStatus.IdentityUnlinked
					: jalsaTix.Services.SubscriptionSync.LoginStatus.SessionEnded);
		}

		/// <summary>
		/// Performs all local cleanup after an TalveTec session ends.
		/// </summary>
		public static async Task HandleAsync(jalsaTix.Services.SubscriptionSync.LoginStatus status, Page? targetPage = null)
		{
			await s_lock.WaitAsync();
			try
			{
				await TalvetecSession.ClearAsync();
				AnalyticsService.SetUserId(null);

				// If the login method was unlinked, drop the stored VK ID tokens
				// and cached user info as well.
				if (status == jalsaTix.Services.SubscriptionSync.LoginStatus.IdentityUnlinked)
				{
					VKIDTokenStorage.ClearTokens();
					VKIDUserInfoStorage.ClearCachedUserInfo();
				}

				// Only a subscription of the TALVETEC kind is switched off and reported; other
				// subscription types are left untouched.
				var subs = jalsaTix.Subscriptions.Subscriptions.Instance;
				if (subs.IsTALVETECSubscription())
				{
					subs.SubscriptionOff();
					subs.SendUpdateSubscription(targetPage);
				}

				var msg = status == jalsaTix.Services.SubscriptionSync.LoginStatus.IdentityUnlinked
					? AppResource.LoginMethodUnlinkedMessage
					: AppResource.SessionEndedMessage;

				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					// Falls back to the window's visible page; with no page every UI step is
					// skipped, while the data cleanup above has already run.
					var page = targetPage ?? GetActivePage();
					if (page is null) return;

					// 1. Explain to the user what happened.
					var popup = new MessagePopup(
						AppResource.DocumentPhotoFaceWarningTitle,
						msg,
						MessagePopup.MessageType.Warning);
					await page.ShowPopupAsync(popup);

					// 2. Switch to the first tab.
					var mainPage = page as MainPage
						?? page.Parent as MainPage
						?? page?.Parent as MainPage
						?? (Application.Current?.Windows?.FirstOrDefault()?.Page as NavigationPage)?.CurrentPage as MainPage
						?? (Application.Current?.Windows?.FirstOrDefault()?.Page as NavigationPage)?.RootPage as MainPage
						?? Application.Current?.Windows?.FirstOrDefault()?.Page as MainPage;

					// The MainPage search tries the page, its parent, the first window's
					// navigation current and root pages, then the window's page; if none matches,
					// tab selection is skipped.
					if (mainPage is not null && mainPage.Children.Count > 0)
					{
						mainPage.CurrentPage = mainPage.Children[0];
					}

					// 3. Update auth buttons and show welcome modal so the user
					// is never in a "half-authenticated" state.
					CategoryPage? catalogPg = mainPage?.Children.OfType<CategoryPage>().FirstOrDefault() ?? page as CategoryPage;
					if (catalogPg is not null)
					{
						catalogPg.AuthController?.SetAuthButtonLoading(false);
						await (catalogPg.AuthController?.UpdateAuthButtonAsync() ?? Task.CompletedTask);
					}

					SettingsPage? settingsPg = mainPage?.Children.OfType<SettingsPage>().FirstOrDefault() ?? page as SettingsPage;
					if (settingsPg is not null)
					{
						settingsPg.AuthController?.SetAuthButtonLoading(false);
						await (settingsPg.AuthController?.UpdateAuthButtonAsync() ?? Task.CompletedTask);
					}

					// Show welcome modal (login prompt).
					if (!WelcomeAuthPage.IsVisible)
					{
						// The IsVisible check above stops a second welcome modal from stacking on
						// one already shown.
						var welcomePage = new WelcomeAuthPage(isModal: true);
						welcomePage.OnClosed += async (s, e) =>
						{
							// Resolved again at close time with the same search order, rather than
							// reusing the earlier mainPage.
							var closedMainPage = page as MainPage
								?? page.Parent as MainPage
								?? page?.Parent as MainPage
								?? (Application.Current?.Windows?.FirstOrDefault()?.Page as NavigationPage)?.CurrentPage as MainPage
								?? (Application.Current?.Windows?.FirstOrDefault()?.Page as NavigationPage)?.RootPage as MainPage
								?? Application.Current?.Windows?.FirstOrDefault()?.Page as MainPage;

							if (closedMainPage is not null && closedMainPage.Children.Count > 0)
							{
								closedMainPage.CurrentPage = closedMainPage.Children[0];
							}

							// A CategoryPage on the tabs acts as the sync host, else one is looked
							// up from the page; with neither, only the subscription check runs.
							jalsaTix.Services.SubscriptionSync.IPostLoginSyncHost? postSync =
								closedMainPage?.Children.OfType<CategoryPage>().FirstOrDefault()
								?? jalsaTix.Services.SubscriptionSync.PostLoginSubscriptionSync.FindHost(page);
							if (postSync is not null)
							{
								await postSync.RunPostLoginSyncAndRefreshAsync(false);
							}
							else
							{
								await SubscriptionView.CheckAndShowSubscription(null, false);
							}

							var settingsPage = closedMainPage?.Children.OfType<SettingsPage>().FirstOrDefault() ?? page as SettingsPage;
							if (settingsPage is not null)
							{
								settingsPage.AuthController?.SetAuthButtonLoading(false);
								await (settingsPage.AuthController?.UpdateAuthButtonAsync() ?? Task.CompletedTask);
							}
						};
						// Pushed without animation onto the catalog page, else the MainPage, else
						// the active page.
						await ((Page?)catalogPg ?? mainPage ?? page).Navigation.PushModalAsync(welcomePage, false);
					}
				});
			}
			catch (Exception ex)
			{
				// Errors are only traced; finally still releases the lock so later events are not
				// blocked.
				System.Diagnostics.Trace.WriteLine($"[AuthSessionEndedHandler] Error handling session end: {ex.Message}");
			}
			finally
			{
				s_lock.Release();
			}
		}

		/// <summary>
		/// Returns the first window's visible page: a Shell's or NavigationPage's current page,
		/// otherwise the window's page itself, or null without an application or window.
		/// </summary>
		private static Page? GetActivePage()
		{
			// Prefer the current page of the top-level shell / navigation page if available.
			var page = Application.Current?.Windows.FirstOrDefault()?.Page;
			if (page is Shell shell)
				return shell.CurrentPage;
			if (page is NavigationPage nav)
				return nav.CurrentPage;
			return page;
		}
	}
}
