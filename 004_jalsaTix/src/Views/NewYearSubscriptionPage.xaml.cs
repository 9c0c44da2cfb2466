using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using jalsaTix.Services;
using jalsaTix.Subscriptions;
using jalsaTix.Views.Behaviors;
using jalsaTix.Views.Popups;
using CommunityToolkit.Maui.Extensions;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace jalsaTix.Views
{
    public partial class NewYearSubscriptionPage : ContentPage
    {
        // –î–æ–±–∞–≤–ª—è–µ–º —Å—Ç–∞—Ç–∏—á–µ—Å–∫–∏–π –ø—É–±–ª–∏—á–Ω—ã–π –¥–æ—Å—Ç—É–ø –∫ –ø—Ä–∏–≤–∞—Ç–Ω–æ–º—É –ø–æ–ª—é
        private static bool s_isVisible = false;
        /// <summary>
        /// This is static and shared by all instances, so it tracks whether any instance is open.
        /// </summary>
        public static bool IsVisible => s_isVisible;
        
        // –°–æ–±—ã—Ç–∏–µ –¥–ª—è –ø–µ—Ä–µ–¥–∞—á–∏ –¥–µ–π—Å—Ç–≤–∏–π –≤ MainPage
        public event EventHandler SubscribeClicked;
        public event EventHandler ViewAllPlansClicked;
        public event EventHandler RemindLaterClicked;

        private bool _isClosing;

     

        public NewYearSubscriptionPage()
        {
            
            InitializeComponent();
            // The flag is set at construction, not on appearing, so a page that is built but not
            // yet shown already blocks ShouldShowNewYearPromotion.
            s_isVisible = true;
            
            // –¢—Ä–µ–∫–∏–Ω–≥ –ø–æ–∫–∞–∑–∞ —Å—Ç—Ä–∞–Ω–∏—Ü—ã
            AnalyticsService.TrackNewYearSubscriptionShown();
        }

        protected override void OnDisappearing()
        {
            // While another page covers this modal, the flag and subscribers are kept.
            if (!_isClosing && Navigation.ModalStack.Contains(this))
            {
                base.OnDisappearing();
                return;
            }

            // The flag clears when the page closes. Setting the events to null drops all
            // subscribers, so a later tap reaches no one.
            s_isVisible = false;
            
            // –û—á–∏—â–∞–µ–º –æ–±—Ä–∞–±–æ—Ç—á–∏–∫–∏ —Å–æ–±—ã—Ç–∏–π –ø—Ä–∏ —Å–∫—Ä—ã—Ç–∏–∏
            SubscribeClicked = null;
            ViewAllPlansClicked = null;
            RemindLaterClicked = null;
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            OnRemindLaterClicked(this, EventArgs.Empty);
            // Back acts as "remind later". Returning true suppresses the default navigation
            // because that handler pops the modal itself.
            return true;
        }

        private void OnBenefitsInfoTapped(object sender, TappedEventArgs e)
        {
            // –ü–æ–∫–∞–∑—ã–≤–∞–µ–º –≤—Å–ø–ª—ã–≤–∞—é—â–µ–µ –æ–∫–Ω–æ —Å –ø—Ä–µ–∏–º—É—â–µ—Å—Ç–≤–∞–º–∏
            var popup = new BenefitsPopup
            {
                BackgroundColor = SKColors.Transparent.ToMauiColor()
            };
            
            // The popup is not awaited, so the event is tracked as soon as it opens.
            this.ShowPopup(popup);
            
            // –¢—Ä–µ–∫–∏–Ω–≥ –ø—Ä–æ—Å–º–æ—Ç—Ä–∞ –∏–Ω—Ñ–æ—Ä–º–∞—Ü–∏–∏ –æ –ø—Ä–µ–∏–º—É—â–µ—Å—Ç–≤–∞—Ö
            AnalyticsService.TrackEvent("new_year_benefits_info_shown");
        }

        private async void OnSubscribeClicked(object sender, EventArgs e)
        {
            // –ü–æ–º–µ—á–∞–µ–º, —á—Ç–æ —Å—Ç—Ä–∞–Ω–∏—Ü–∞ –±—ã–ª–∞ –∑–∞—Å—á–∏—Ç–∞–Ω–∞ (–ø–æ–∫–∞–∑–∞–Ω–∞)
            Preferences.Default.Set("NewYearSubscriptionLastShown", DateTime.UtcNow);
            
            // –¢—Ä–µ–∫–∏–Ω–≥ –Ω–∞–∂–∞—Ç–∏—è –∫–Ω–æ–ø–∫–∏ –ø–æ–¥–ø–∏—Å–∫–∏
            AnalyticsService.TrackNewYearSubscriptionSubscribeClicked();
            
            // –ó–∞–ø—É—Å–∫–∞–µ–º –ø—Ä–æ—Ü–µ—Å—Å –ø–æ–∫—É–ø–∫–∏ –ø–æ–¥–ø–∏—Å–∫–∏
            SubscribeClicked?.Invoke(this, EventArgs.Empty);

            // This is not awaited. Subscribe is async void, so its exceptions surface on the UI
            // context rather than here.
            Subscribe();
        }

        
        private async void Subscribe()
        {
            var isSubscriptionReady = jalsaTix.Subscriptions.Subscriptions.Instance.IsReady();
            if (isSubscriptionReady)
            {
                // –ü–æ–¥–ø–∏—Å–∫–∞ –≥–æ—Ç–æ–≤–∞, –º–æ–∂–µ–º –ø–µ—Ä–µ–π—Ç–∏ –Ω–∞ —Å—Ç—Ä–∞–Ω–∏—Ü—É –≤—ã–±–æ—Ä–∞ –ø–æ–¥–ø–∏—Å–∫–∏
                var productId = jalsaTix.Subscriptions.Subscriptions.Instance.GetNewYearSubscriptionId();
                // The page is passed to the purchase so it can present the purchase flow from
                // here.
                jalsaTix.Subscriptions.Subscriptions.Instance.PurchaseProduct(productId, this);
            }
            else
            {
                // Both handlers are attached before the check, and each removes both. Whichever
                // outcome fires first detaches them, so they run at most once per attempt.
                jalsaTix.Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
                jalsaTix.Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
                await SubscriptionView.CheckAndShowSubscription(this, false);
            }


        }
        
        /// <summary>
        /// An error only detaches the handlers; nothing else happens here.
        /// </summary>
        private async void OnEventSubscriptionError(object sender, EventArgs eventArgs)
        {
            jalsaTix.Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
            jalsaTix.Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
        }
        
        private void OnEventInitBillingRuStoreSuccess(object sender, EventArgs e)
        {
            jalsaTix.Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
            jalsaTix.Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
        }


        private async void OnViewAllPlansClicked(object sender, EventArgs e)
        {
            // –ü–æ–º–µ—á–∞–µ–º, —á—Ç–æ —Å—Ç—Ä–∞–Ω–∏—Ü–∞ –±—ã–ª–∞ –∑–∞—Å—á–∏—Ç–∞–Ω–∞ (–ø–æ–∫–∞–∑–∞–Ω–∞)
            Preferences.Default.Set("NewYearSubscriptionLastShown", DateTime.UtcNow);
            
            // –¢—Ä–µ–∫–∏–Ω–≥ –Ω–∞–∂–∞—Ç–∏—è –∫–Ω–æ–ø–∫–∏ "–í—Å–µ —Ç–∞—Ä–∏—Ñ—ã"
            AnalyticsService.TrackNewYearSubscriptionViewAllClicked();
            
            // –ü–µ—Ä–µ–¥–∞–µ–º —Å–æ–±—ã—Ç–∏–µ –≤ MainPage –¥–ª—è –ø–µ—Ä–µ—Ö–æ–¥–∞ –Ω–∞ —Å—Ç—Ä–∞–Ω–∏—Ü—É –≤—ã–±–æ—Ä–∞ –ø–æ–¥–ø–∏—Å–∫–∏
            ViewAllPlansClicked?.Invoke(this, EventArgs.Empty);
            
            // The subscribers are notified before the modal is popped, while OnDisappearing has
            // not yet cleared them.
            _isClosing = true;
            await Navigation.PopModalAsync(false);
        }

        private async void OnRemindLaterClicked(object sender, EventArgs e)
        {
            // –ü–æ–º–µ—á–∞–µ–º, —á—Ç–æ —Å—Ç—Ä–∞–Ω–∏—Ü–∞ –±—ã–ª–∞ –∑–∞—Å—á–∏—Ç–∞–Ω–∞ (–ø–æ–∫–∞–∑–∞–Ω–∞)
            Preferences.Default.Set("NewYearSubscriptionLastShown", DateTime.UtcNow);
            
            // –¢—Ä–µ–∫–∏–Ω–≥ –Ω–∞–∂–∞—Ç–∏—è –∫–Ω–æ–ø–∫–∏ "–ù–∞–ø–æ–º–Ω–∏—Ç—å –ø–æ–∑–∂–µ"
            AnalyticsService.TrackNewYearSubscriptionLaterClicked();
            
            RemindLaterClicked?.Invoke(this, EventArgs.Empty);
            // The event is raised before the pop because OnDisappearing clears every handler.
            _isClosing = true;
            await Navigation.PopModalAsync(false);
        }

        // –ú–µ—Ç–æ–¥ –¥–ª—è –ø—Ä–æ–≤–µ—Ä–∫–∏ –∏ –ø–æ–∫–∞–∑–∞ –ø—Ä–æ–º–æ-—Å—Ç—Ä–∞–Ω–∏—Ü—ã
        public static bool ShouldShowNewYearPromotion()
        {
            // –ü—Ä–æ–≤–µ—Ä—è–µ–º –∞–∫—Ç–∏–≤–Ω—É—é –ø–æ–¥–ø–∏—Å–∫—É –ø–æ–ª—å–∑–æ–≤–∞—Ç–µ–ª—è
            if (jalsaTix.Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
            {
                // Subscribers never get the promotion, whatever the date or stored timestamp.
                return false; // –ù–µ –ø–æ–∫–∞–∑—ã–≤–∞–µ–º –ø—Ä–æ–º–æ–∞–∫—Ü–∏—é, –µ—Å–ª–∏ —É –º–µ–Ω—è —É–∂–µ –µ—Å—Ç—å –ø–æ–¥–ø–∏—Å–∫–∞
            }

            // –ü–æ–ª—É—á–∞–µ–º —Ç–µ–∫—É—â—É—é –¥–∞—Ç—É
            var currentDate = DateTime.Now;

            // –î–∞—Ç—ã –∞–∫—Ü–∏–∏: 24 –¥–µ–∫–∞–±—Ä—è - 13 —è–Ω–≤–∞—Ä—è (–≤–∫–ª—é—á–∏—Ç–µ–ª—å–Ω–æ)
            int year = 2025;
            // The window is fixed to this one year, so outside it the method always returns false.
            var promotionStart = new DateTime(year, 12, 24);
            var promotionEnd = new DateTime(year + 1, 1, 13, 23, 59, 59);

            // –ü—Ä–æ–≤–µ—Ä—è–µ–º, –ø–æ–ø–∞–¥–∞–µ–º –ª–∏ –≤ –¥–∞—Ç—É –∞–∫—Ü–∏–∏
            if (currentDate < promotionStart || currentDate > promotionEnd)
            {
                // The end is 23:59:59, so the whole last day counts, and both bounds are compared
                // against local time.
                return false;
            }

            // –ï—Å–ª–∏ —Å—Ç—Ä–∞–Ω–∏—Ü–∞ —Å–µ–π—á–∞—Å –æ—Ç–∫—Ä—ã—Ç–∞, –Ω–µ –ø–æ–∫–∞–∑—ã–≤–∞–µ–º —Å–Ω–æ–≤–∞
            if (IsVisible)
            {
                // This stops a second instance from opening while one is already on screen.
                return false;
            }

            // –ü–æ–ª—É—á–∞–µ–º –¥–∞—Ç—É –ø–æ—Å–ª–µ–¥–Ω–µ–≥–æ –ø–æ–∫–∞–∑–∞
            var lastShown = Preferences.Default.Get("NewYearSubscriptionLastShown", DateTime.MinValue);
            
            // –ï—Å–ª–∏ —Å—Ç—Ä–∞–Ω–∏—Ü—É –Ω–∏ —Ä–∞–∑—É –Ω–µ –ø–æ–∫–∞–∑—ã–≤–∞–ª–∏, –ø–æ–∫–∞–∑—ã–≤–∞–µ–º
            if (lastShown == DateTime.MinValue)
            {
                // A missing key returns the MinValue default, meaning the offer was never shown or
                // ResetLastShownDate was called.
                return true;
            }

            // –ï—Å–ª–∏ —Ç–µ–∫—É—â–∞—è –¥–∞—Ç–∞ - –ø–æ—Å–ª–µ–¥–Ω–∏–π –¥–µ–Ω—å –∞–∫—Ü–∏–∏ (13 —è–Ω–≤–∞—Ä—è), 
            // –ø—Ä–æ–≤–µ—Ä—è–µ–º, —á—Ç–æ–±—ã –Ω–µ –ø–æ–∫–∞–∑—ã–≤–∞—Ç—å –≤ –æ–¥–∏–Ω –∏ —Ç–æ—Ç –∂–µ –¥–µ–Ω—å
            if (currentDate.Day == promotionEnd.Day && 
                currentDate.Month == promotionEnd.Month && 
                currentDate.Year == promotionEnd.Year)
            {
                // –ï—Å–ª–∏ –ø–æ—Å–ª–µ–¥–Ω–∏–π –ø–æ–∫–∞–∑ –±—ã–ª –≤ —Ç–æ—Ç –∂–µ –¥–µ–Ω—å (13 —è–Ω–≤–∞—Ä—è), –Ω–µ –ø–æ–∫–∞–∑—ã–≤–∞–µ–º
                if (lastShown.Day == currentDate.Day && 
                    lastShown.Month == currentDate.Month && 
                    lastShown.Year == currentDate.Year)
                {
                    // –ü—Ä–æ–≤–µ—Ä—è–µ–º, –Ω–µ –ø—Ä–æ—à–ª–æ –ª–∏ –±–æ–ª—å—à–µ 6 —á–∞—Å–æ–≤ —Å –ø–æ—Å–ª–µ–¥–Ω–µ–≥–æ –ø–æ–∫–∞–∑–∞ (—É—Ç—Ä–æ –∏ –≤–µ—á–µ—Ä)
                    // –ï—Å–ª–∏ —Å–µ–π—á–∞—Å –≤–µ—á–µ—Ä, –∞ –ø–æ—Å–ª–µ–¥–Ω–∏–π –ø–æ–∫–∞–∑ –±—ã–ª —É—Ç—Ä–æ–º - —Ä–∞–∑—Ä–µ—à–∞–µ–º –ø–æ–∫–∞–∑
                    if (currentDate.Hour >= 18 && lastShown.Hour < 18 || 
                        currentDate.Hour >= 23 && lastShown.Hour < 23)
                    {
                        // On the final day a second same-day show is allowed once the hour crosses
                        // 18 or 23 since the last show. Last shown at 09:xx and now 19:xx gives
                        // true, last 19:xx and now 23:xx gives true, but last 23:10 and now 23:40
                        // gives false.
                        return true;
                    }
                    return false;
                }
                // It is the final day but the last show was on an earlier day, so the 24-hour rule
                // is skipped and the offer shows.
                return true;
            }

            // –ü–æ–∫–∞–∑—ã–≤–∞–µ–º —Ä–∞–∑ –≤ –¥–µ–Ω—å (24 —á–∞—Å–∞ –ø—Ä–æ—à–ª–æ —Å –ø–æ—Å–ª–µ–¥–Ω–µ–≥–æ –ø–æ–∫–∞–∑–∞)
            return DateTime.UtcNow - lastShown > TimeSpan.FromDays(1);
        }

        // –°–±—Ä–æ—Å –¥–∞—Ç—ã –ø–æ—Å–ª–µ–¥–Ω–µ–≥–æ –ø–æ–∫–∞–∑–∞ —Å—Ç—Ä–∞–Ω–∏—Ü—ã –ø—Ä–æ–º–æ–∞–∫—Ü–∏–∏ –Ω–æ–≤–æ–≥–æ –≥–æ–¥–∞
        public static void ResetLastShownDate()
        {
            // After removal, the next check treats the offer as never shown.
            Preferences.Default.Remove("NewYearSubscriptionLastShown");
        }
    }
} 
