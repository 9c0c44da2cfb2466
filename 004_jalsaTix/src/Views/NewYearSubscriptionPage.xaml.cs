using System;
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
        // Добавляем статический публичный доступ к приватному полю
        private static bool s_isVisible = false;
        /// <summary>
        /// This is static and shared by all instances, so it tracks whether any instance is open.
        /// </summary>
        public static bool IsVisible => s_isVisible;
        
        // Событие для передачи действий в MainPage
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
            
            // Трекинг показа страницы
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
            
            // Очищаем обработчики событий при скрытии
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
            // Показываем всплывающее окно с преимуществами
            var popup = new BenefitsPopup
            {
                BackgroundColor = SKColors.Transparent.ToMauiColor()
            };
            
            // The popup is not awaited, so the event is tracked as soon as it opens.
            this.ShowPopup(popup);
            
            // Трекинг просмотра информации о преимуществах
            AnalyticsService.TrackEvent("new_year_benefits_info_shown");
        }

        private async void OnSubscribeClicked(object sender, EventArgs e)
        {
            // Помечаем, что страница была засчитана (показана)
            Preferences.Default.Set("NewYearSubscriptionLastShown", DateTime.UtcNow);
            
            // Трекинг нажатия кнопки подписки
            AnalyticsService.TrackNewYearSubscriptionSubscribeClicked();
            
            // Запускаем процесс покупки подписки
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
                // Подписка готова, можем перейти на страницу выбора подписки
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
            // Помечаем, что страница была засчитана (показана)
            Preferences.Default.Set("NewYearSubscriptionLastShown", DateTime.UtcNow);
            
            // Трекинг нажатия кнопки "Все тарифы"
            AnalyticsService.TrackNewYearSubscriptionViewAllClicked();
            
            // Передаем событие в MainPage для перехода на страницу выбора подписки
            ViewAllPlansClicked?.Invoke(this, EventArgs.Empty);
            
            // The subscribers are notified before the modal is popped, while OnDisappearing has
            // not yet cleared them.
            _isClosing = true;
            await Navigation.PopModalAsync(false);
        }

        private async void OnRemindLaterClicked(object sender, EventArgs e)
        {
            // Помечаем, что страница была засчитана (показана)
            Preferences.Default.Set("NewYearSubscriptionLastShown", DateTime.UtcNow);
            
            // Трекинг нажатия кнопки "Напомнить позже"
            AnalyticsService.TrackNewYearSubscriptionLaterClicked();
            
            RemindLaterClicked?.Invoke(this, EventArgs.Empty);
            // The event is raised before the pop because OnDisappearing clears every handler.
            _isClosing = true;
            await Navigation.PopModalAsync(false);
        }

        // Метод для проверки и показа промо-страницы
        public static bool ShouldShowNewYearPromotion()
        {
            // Проверяем активную подписку пользователя
            if (jalsaTix.Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
            {
                // Subscribers never get the promotion, whatever the date or stored timestamp.
                return false; // Не показываем промоакцию, если у меня уже есть подписка
            }

            // Получаем текущую дату
            var currentDate = DateTime.Now;

            // Даты акции: 24 декабря - 13 января (включительно)
            int year = 2025;
            // The window is fixed to this one year, so outside it the method always returns false.
            var promotionStart = new DateTime(year, 12, 24);
            var promotionEnd = new DateTime(year + 1, 1, 13, 23, 59, 59);

            // Проверяем, попадаем ли в дату акции
            if (currentDate < promotionStart || currentDate > promotionEnd)
            {
                // The end is 23:59:59, so the whole last day counts, and both bounds are compared
                // against local time.
                return false;
            }

            // Если страница сейчас открыта, не показываем снова
            if (IsVisible)
            {
                // This stops a second instance from opening while one is already on screen.
                return false;
            }

            // Получаем дату последнего показа
            var lastShown = Preferences.Default.Get("NewYearSubscriptionLastShown", DateTime.MinValue);
            
            // Если страницу ни разу не показывали, показываем
            if (lastShown == DateTime.MinValue)
            {
                // A missing key returns the MinValue default, meaning the offer was never shown or
                // ResetLastShownDate was called.
                return true;
            }

            // Если текущая дата - последний день акции (13 января), 
            // проверяем, чтобы не показывать в один и тот же день
            if (currentDate.Day == promotionEnd.Day && 
                currentDate.Month == promotionEnd.Month && 
                currentDate.Year == promotionEnd.Year)
            {
                // Если последний показ был в тот же день (13 января), не показываем
                if (lastShown.Day == currentDate.Day && 
                    lastShown.Month == currentDate.Month && 
                    lastShown.Year == currentDate.Year)
                {
                    // Проверяем, не прошло ли больше 6 часов с последнего показа (утро и вечер)
                    // Если сейчас вечер, а последний показ был утром - разрешаем показ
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

            // Показываем раз в день (24 часа прошло с последнего показа)
            return DateTime.UtcNow - lastShown > TimeSpan.FromDays(1);
        }

        // Сброс даты последнего показа страницы промоакции нового года
        public static void ResetLastShownDate()
        {
            // After removal, the next check treats the offer as never shown.
            Preferences.Default.Remove("NewYearSubscriptionLastShown");
        }
    }
} 
