/*
 * Hosts the welcome sign-in flow. It embeds an AccountWindowView in Welcome mode, choosing page or
 * window presentation from the current window width, and reacts to its view model's events. After
 * authentication it pops itself if it was shown modally. Otherwise it clears the modal stack and
 * replaces the first window's root with the adaptive shell, but only while the page is attached to
 * a window and the vault is unlocked. Link offers and suggestions show popups that can push an
 * AccountMergePage and re-run subscription login. A static flag reports visibility from
 * construction until the page disappears.
 */
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.EmailAuth;
using jalsaTix.Services.Layout;
using jalsaTix.Services.SubscriptionSync;
using jalsaTix.Services.Vault;
using jalsaTix.Services.VKIDAuth;
using jalsaTix.ViewModels;
using jalsaTix.Views.Account;
using jalsaTix.Views.Auth;
using jalsaTix.Views.Popups;


namespace jalsaTix.Views;

public partial class WelcomeAuthPage : ContentPage
{
	/// <summary>
	/// Shared by every instance: the constructor sets it to true and OnDisappearing sets it to
	/// false.
	/// </summary>
	private static bool s_isVisible;
	/// <summary>
	/// Top padding applied only when the presentation is Page.
	/// </summary>
	private const double WindowTopInset = 70;
	private readonly WelcomeAuthViewModel _viewModel;
	private readonly AccountWindowView _accountWindow;
	private readonly AuthFlowContext _context;
	private readonly ShowedPage _showedPage;
	private readonly bool _isModal;
	/// <summary>
	/// Keeps the auth_screen_shown analytics step to one per instance even though OnAppearing can
	/// run many times.
	/// </summary>
	private bool _isShownTracked;

	public static bool IsVisible => s_isVisible;

	public event EventHandler? OnClosed;

	public WelcomeAuthPage() : this(ShowedPage.None)
	{
	}

	public WelcomeAuthPage(bool isModal)
		: this(ShowedPage.None, isModal)
	{
	}

	public WelcomeAuthPage(
		ShowedPage showedPage = ShowedPage.None,
		bool isModal = false,
		AuthFlowContext? context = null)
	{
		_showedPage = showedPage;
		_isModal = isModal;
		_context = AuthFlowContext.OrProduction(context);
		NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);
		// Must run before Host and SandboxExitButton are used, because those elements come from
		// the XAML.
		InitializeComponent();
		s_isVisible = true;

		var presentation = ChoosePresentation();
		_accountWindow = new AccountWindowView(
			AccountWindowMode.Welcome,
			AccountWindowStart.Choice,
			presentation,
			_context);
		// Welcome mode is expected to supply a Welcome view model. The constructor fails
		// immediately rather than running without one.
		_viewModel = _accountWindow.ViewModel.Welcome
			?? throw new InvalidOperationException("Окно режима Welcome обязано создавать WelcomeAuthViewModel.");

		// Page presentation gets a 24-unit inset with a 70-unit top. Window presentation fills
		// Host with no padding.
		Host.Padding = presentation == AccountWindowPresentation.Page
			? new Thickness(24, WindowTopInset, 24, 24)
			: new Thickness(0);
		Host.Children.Add(_accountWindow);

		SandboxExitButton.IsVisible = _context.IsSandbox;

		_viewModel.AuthCompleted += ViewModel_AuthCompleted;
		_viewModel.AuthFailed += ViewModel_AuthFailed;
		_viewModel.RequestLinkOffer += ViewModel_RequestLinkOffer;

		_accountWindow.ViewModel.Finished += OnAccountWindowFinished;

		SubscribeWindowsVkidReturnFallback();
	}

	private static AccountWindowPresentation ChoosePresentation()
	{
		// Width is 0 when no window exists yet. In that case the compact flag of the adaptive
		// layout service decides instead.
		var width = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Width ?? 0;
		var isConstrained = width > 0
			? AuthLayoutDecision.Resolve(width) == AuthLayout.Compact
			: AdaptiveLayoutService.Current.CurrentLayout.IsCompact;
		return isConstrained
			? AccountWindowPresentation.Page
			: AccountWindowPresentation.Window;
	}

	private async void OnAccountWindowFinished(object? sender, AccountWindowResult result)
	{
		// Only an email sign-in that carries its result continues. All other result kinds are
		// ignored here.
		if (result.Kind != AccountWindowResultKind.EmailSignedIn || result.Email is null) return;

		try
		{
			// The link suggestion, including any merge, is settled before the email login is
			// completed.
			await HandleLinkSuggestionIfNeededAsync(result.Email);
			await _viewModel.CompleteEmailLoginAsync();
		}
		catch (Exception ex)
		{
			// Because this handler is async void, errors are logged here instead of escaping to
			// the dispatcher.
			System.Diagnostics.Trace.WriteLine("[WelcomeAuthPage] Email sign-in completion error: " + ex.Message);
		}
	}

	private async void OnSandboxExitClicked(object? sender, EventArgs e)
	{
		await _context.ExitSandboxAsync();
	}

	private async Task HandleLinkSuggestionIfNeededAsync(EmailAuthResultDto result)
	{
		if (result.LinkSuggestion is null
			|| !await EmailAuthAvailability.IsLinkingEnabledAsync())
		{
			return;
		}

		var suggestionPopup = new LinkSuggestionPopup();
		await this.ShowPopupAsync(suggestionPopup);

		// If the user accepts, VKID authorization runs. Only a non-empty token goes on to AddVkid,
		// and only a merge_required result with merge data opens the merge page, whose ResultTask
		// is awaited. Any other outcome ends without action.
		if (suggestionPopup.Result)
		{
			var vkidResponse = await VkidLinkAuthorization.AuthorizeAsync();
			if (vkidResponse?.AccessToken is { Length: > 0 } vkidToken)
			{
				var addResult = await TalvetecSession.ApiClient.AddVkidAsync(vkidToken, "link_suggestion");
				if (addResult.IsSuccess)
				{
					if (addResult.Value?.Result == "merge_required" && addResult.Value.Merge is not null)
					{
						var mergePage = new AccountMergePage(addResult.Value.Merge.MergeFlowId);
						await Navigation.PushModalAsync(mergePage, false);
						await mergePage.ResultTask;
					}
				}
			}
		}
		else
		{
			// If the user declines, the dismissal is reported to the server.
			try
			{
				await TalvetecSession.ApiClient.DismissLinkSuggestionAsync();
			}
			catch
			{
				// Best-effort: failing to record dismissal must not block sign-in.
			}
		}
	}

	/// <summary>
	/// Returns either the original loginResult or the result of a fresh SubscriptionSyncService
	/// login.
	/// </summary>
	private async Task<LoginResult> ViewModel_RequestLinkOffer(LoginResult loginResult)
	{
		if (loginResult.LinkOffer is null
			|| !await EmailAuthAvailability.IsLinkingEnabledAsync())
		{
			return loginResult;
		}

		var syncService = new SubscriptionSyncService();
		// A missing stored VKID token is passed to the popup as an empty string.
		var vkidAccessToken = await VKIDTokenStorage.GetAccessTokenAsync() ?? string.Empty;

		var popup = new LinkOfferPopup(
			loginResult.LinkOffer.OfferId,
			loginResult.LinkOffer.MaskedEmail,
			vkidAccessToken);

		await this.ShowPopupAsync(popup);
		// A merge flow id opens the merge page and logs in again only if the merge reports true;
		// otherwise control falls through to return the original result. IsLinked logs in again.
		// IsDismissed logs in again, passing the offer id. With no popup result, the original
		// result is returned.
		if (popup.Result is { MergeFlowId: { } mergeFlowId })
		{
			var mergePage = new AccountMergePage(mergeFlowId);
			await Navigation.PushModalAsync(mergePage, false);

			if (await mergePage.ResultTask)
			{
				return await syncService.LoginAsync(true);
			}
		}
        else if (popup.Result is { IsLinked: true })
		{
            return await syncService.LoginAsync(true);
        }
        else if (popup.Result is { IsDismissed: true })
		{
			return await syncService.LoginAsync(true, loginResult.LinkOffer.OfferId);
		}

		return loginResult;
	}

	private async void ViewModel_AuthCompleted(object? sender, EventArgs e)
	{
		if (!_context.IsSandbox)
		{
			AnalyticsFunnel.Step("auth_completed");
		}

		try
		{
			// If the page is detached or the vault is locked, nothing is navigated, but the
			// finally block still runs.
			if (!IsOnScreenWithUnlockedVault())
			{
				System.Diagnostics.Trace.WriteLine("[WelcomeAuthPage] " +
					"Auth completed while the page is detached or the vault is locked: root is not replaced.");
				return;
			}

			// In the modal case the page pops only itself and raises OnClosed. In the root case
			// every modal is popped before the root is replaced.
			if (_isModal || Navigation.ModalStack.Contains(this))
			{
				await Navigation.PopModalAsync(false);
				OnClosed?.Invoke(this, EventArgs.Empty);
				return;
			}

			while (Navigation.ModalStack.Count > 0)
			{
				await Navigation.PopModalAsync(false);
			}

			// Dispatched so the replacement runs after this handler. ReplaceRootWithShell repeats
			// the screen and vault check because the state can change in between.
			Dispatcher.Dispatch(ReplaceRootWithShell);
		}
		catch (Exception ex)
		{
			System.Diagnostics.Trace.WriteLine("[WelcomeAuthPage] Auth completion error: " + ex.Message);
		}
		finally
		{
			// Runs on every path, including the early returns and errors.
			_accountWindow.ReleaseResources();
		}
	}

	private void ReplaceRootWithShell()
	{
		if (IsOnScreenWithUnlockedVault() && Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0 &&
		    Microsoft.Maui.Controls.Application.Current.Windows[0] is not null)
		{
			Microsoft.Maui.Controls.Application.Current.Windows[0].Page = new NavigationPage(
				AdaptiveShellHost.BuildRoot(_showedPage, AdaptiveLayoutService.Current.CurrentLayout)
			);
		}
	}

	private bool IsOnScreenWithUnlockedVault()
	{
		return !VaultLockService.IsLocked && IsAttachedToWindow();
	}

	private bool IsAttachedToWindow()
	{
		// Walks up the Parent chain. The page counts as attached only if a Window is an ancestor.
		for (Element? node = this; node is not null; node = node.Parent)
		{
			if (node is Microsoft.Maui.Controls.Window) return true;
		}

		return false;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		if (!_isShownTracked && !_context.IsSandbox)
		{
			_isShownTracked = true;
			AnalyticsFunnel.Step("auth_screen_shown", new Dictionary<string, string> { ["mode"] = _isModal ? "modal" : "root" });
		}
	}

	protected override void OnDisappearing()
	{
		s_isVisible = false;
		base.OnDisappearing();
	}

	private async void ViewModel_AuthFailed(object? sender, string errorMessage)
	{
		var popup = new MessagePopup(
			AppResource.AuthErrorTitle,
			errorMessage,
			MessagePopup.MessageType.Error);

		this.ShowPopup(popup);
	}

	protected override bool OnBackButtonPressed()
	{
		// If the account window does not consume Back and it is on the choice step, the app exits.
		// Returning true always suppresses the platform's default back handling.
		if (!_accountWindow.TryHandleBack() && _accountWindow.ViewModel.IsChoiceStep)
			_context.Navigator.ExitApp();

		return true;
	}

	/// <summary>
	/// When the browser return from VKID times out, offers to continue
	/// in the built-in auth page pushed as a modal.
	/// </summary>
	private void SubscribeWindowsVkidReturnFallback()
	{
		_viewModel.VKReturnTimedOut += OnVkReturnTimedOutAsync;
	}

	private async void OnVkReturnTimedOutAsync(object? sender, EventArgs e)
	{
		var appName = new PackageApplication().GetAppName();
		var title = AppResource.AuthErrorTitle;
		var message = string.Format(AppResource.WindowsAuthReturnFailed, appName);
		var accept = AppResource.WindowsAuthUseBuiltInWindow;
		var decline = AppResource.Cancel;

		// Only a confirmed prompt pushes the built-in VKID page as a modal over this page.
		var confirmed = await DisplayAlert(title, message, accept, decline);
		if (!confirmed) return;

		var vkidPage = _viewModel.CreateBuiltInVkidAuthPage();
		await Navigation.PushModalAsync(vkidPage);
	}
}
