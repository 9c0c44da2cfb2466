/*
 * Shows a modal onboarding carousel, records funnel analytics as the user moves through it, and
 * closes when the user finishes, skips or taps the login offer. The constructor binds a new view
 * model, sets the static visibility flag, and listens for position changes so that each new
 * furthest slide is logged once. Every exit path sets the navigation guard and then calls
 * CompleteOnboarding. That method records the outcome, saves the seen preference, pops the modal
 * and raises OnClosed.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ViewModels;

namespace jalsaTix.Views;

public partial class OnboardingPage : ContentPage
{
    private readonly OnboardingViewModel _viewModel;
    /// <summary>
    /// Static, so other code can check IsVisible without a page instance; the constructor sets it
    /// and OnDisappearing clears it.
    /// </summary>
    private static bool s_isVisible;
    /// <summary>
    /// Set before awaiting CompleteOnboarding so repeated taps can't start a second close; it is
    /// never reset, because the page is leaving.
    /// </summary>
    private bool _isNavigating;
    /// <summary>
    /// Highest slide index already reported. Moving 0→1→2→1→2 logs only 1 and 2, and slide 0 is
    /// never logged here.
    /// </summary>
    private int _maxSlideTracked;

    public static bool IsVisible => s_isVisible;

    public event EventHandler? OnClosed;

    public OnboardingPage()
	{
		InitializeComponent();
		_viewModel = new OnboardingViewModel();
		BindingContext = _viewModel;
		s_isVisible = true;

		Services.AnalyticsFunnel.Step("onboarding_shown");

		_viewModel.PropertyChanged += (s, e) =>
		{
			if (e.PropertyName == nameof(OnboardingViewModel.CurrentPosition)
				&& _viewModel.CurrentPosition > _maxSlideTracked)
			{
				_maxSlideTracked = _viewModel.CurrentPosition;
				Services.AnalyticsFunnel.Step("onboarding_slide_viewed", new System.Collections.Generic.Dictionary<string, string>
				{
					["index"] = _maxSlideTracked.ToString(System.Globalization.CultureInfo.InvariantCulture),
					["total"] = _viewModel.OnboardingItems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
				});
			}
		};

		InitializeSubscriptionOffer();
	}

    protected override void OnDisappearing()
    {
        s_isVisible = false;
        base.OnDisappearing();
    }

    private async void OnNextClicked(object sender, EventArgs e)
    {
        if (_isNavigating) return;
        if (_viewModel.IsLastSlide)
        {
            _isNavigating = true;
            await CompleteOnboarding("finished");
        }
        else
        {
            // Only slides before the last advance; the last slide completes onboarding instead.
            _viewModel.CurrentPosition++;
        }
    }

    private async void OnSkipClicked(object sender, EventArgs e)
    {
        if (_isNavigating) return;
        _isNavigating = true;
        await CompleteOnboarding("skipped");
    }

    private void InitializeSubscriptionOffer()
    {
        // Passes false, so the offer is turned off both at construction and on every
        // OnUpdateSubscription call.
        _viewModel.EnableSubscriptionOffer(false);
    }

    private async void OnLoginOfferClicked(object? sender, TappedEventArgs e)
    {
        if (_isNavigating) return;
        _isNavigating = true;
        Services.AnalyticsService.TrackEvent("onboarding_login_offer_clicked");
        await CompleteOnboarding("login_offer");
    }

    public void OnUpdateSubscription(object sender, EventArgs e)
    {
        InitializeSubscriptionOffer();
    }

    private async Task CompleteOnboarding(string action)
    {
        Services.AnalyticsFunnel.Step("onboarding_closed", new System.Collections.Generic.Dictionary<string, string>
        {
            ["action"] = action,
            ["slide"] = _viewModel.CurrentPosition.ToString(System.Globalization.CultureInfo.InvariantCulture)
        });
        Preferences.Default.Set("HasSeenOnboarding", true);
        // The modal is popped before OnClosed fires, so listeners run after the page is gone.
        await Navigation.PopModalAsync(false);
        OnClosed?.Invoke(this, EventArgs.Empty);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true swallows the hardware back button, so the page can only be left through
        // its own buttons.
        return true;
    }
}
