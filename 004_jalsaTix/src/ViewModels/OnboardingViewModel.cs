/*
 * Drives the onboarding carousel by holding a fixed list of eight slides and the index the
 * carousel reports through CurrentPosition. The properties derived from that index are whether the
 * last slide is showing, the label of the next button and whether the subscription offer appears.
 * They are refreshed whenever the index changes. The offer shows only after
 * EnableSubscriptionOffer has turned it on and the user reaches the last slide.
 */
using System.Collections.ObjectModel;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;

namespace jalsaTix.ViewModels;

public class OnboardingViewModel : BaseViewModel
{
    public OnboardingViewModel()
    {
        _onboardingItems = new ObservableCollection<OnboardingItem>();
        LoadOnboardingItems();
    }

    /// <summary>
    /// Zero-based index of the visible slide.
    /// </summary>
    private int _currentPosition;
    private ObservableCollection<OnboardingItem> _onboardingItems;
    private bool _isSubscriptionOfferEnabled;

    public ObservableCollection<OnboardingItem> OnboardingItems
    {
        get => _onboardingItems;
        set => SetProperty(ref _onboardingItems, value);
    }

    public int CurrentPosition
    {
        get => _currentPosition;
        // All four derived properties read CurrentPosition, so each gets a change notice only when
        // SetProperty reports a real change.
        set
        {
            if (SetProperty(ref _currentPosition, value))
            {
                OnPropertyChanged(nameof(IsLastSlide));
                OnPropertyChanged(nameof(IsNotLastSlide));
                OnPropertyChanged(nameof(NextButtonText));
                OnPropertyChanged(nameof(IsSubscriptionOfferVisible));
            }
        }
    }

    /// <summary>
    /// With eight slides the last index is 7, so position 7 makes this true and the button shows
    /// the start text, while positions 0 to 6 show the next text.
    /// </summary>
    public bool IsLastSlide => CurrentPosition == OnboardingItems.Count - 1;
    public bool IsNotLastSlide => !IsLastSlide;
    public string NextButtonText => IsLastSlide ? AppResource.OnboardingPageStart : AppResource.OnboardingPageNext;

    public bool IsSubscriptionOfferVisible =>
        IsLastSlide && _isSubscriptionOfferEnabled;

    /// <summary>
    /// The flag is a plain field, so the visibility notice is raised here by hand; calling this
    /// while on the last slide shows the offer at once.
    /// </summary>
    public void EnableSubscriptionOffer(bool isEnabled = true)
    {
        _isSubscriptionOfferEnabled = isEnabled;
        OnPropertyChanged(nameof(IsSubscriptionOfferVisible));
    }

    /// <summary>
    /// The empty collection from the constructor is replaced through the property setter, which
    /// raises a change notice for bindings.
    /// </summary>
    private void LoadOnboardingItems()
    {
        var allItems = GetAllOnboardingItems();

        OnboardingItems = new ObservableCollection<OnboardingItem>(allItems);
    }

    /// <summary>
    /// The list order is the carousel order. The documents slide falls between slides 5 and 6, and
    /// the last slide uses the app's branding logo instead of a bundled image.
    /// </summary>
    private static List<OnboardingItem> GetAllOnboardingItems()
    {
        return
        [
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide1,
                Description = AppResource.OnboardingSlide1Desc,
                ImageSource = "onboarding_welcome.jpg"
            },
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide2,
                Description = AppResource.OnboardingSlide2Desc,
                ImageSource = "onboarding_security.jpg",
                HintText = AppResource.OnboardingSlide2Hint
            },
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide3,
                Description = AppResource.OnboardingSlide3Desc,
                ImageSource = "onboarding_cards.jpg"
            },

            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide4,
                Description = AppResource.OnboardingSlide4Desc,
                ImageSource = "onboarding_discount.gif"
            },
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide5,
                Description = AppResource.OnboardingSlide5Desc,
                ImageSource = "onboarding_totp.jpg"
            },
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlideDocsTitle,
                Description = AppResource.OnboardingSlideDocsDesc,
                ImageSource = "onboarding_docs.jpg",
                HintText = AppResource.OnboardingSlideDocsHint
            },
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide6,
                Description = AppResource.OnboardingSlide6Desc,
                ImageSource = "onboarding_sync.jpg",
                HintText = AppResource.OnboardingSlide6Hint
            },
            new OnboardingItem
            {
                Title = AppResource.OnboardingSlide7,
                Description = AppResource.OnboardingSlide7Desc,
                ImageSource = AppBranding.LogoImage
            }
        ];
    }
}
