using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.TBankPayment;
using jalsaTix.Subscriptions;
using jalsaTix.ViewModels;
using Microsoft.Maui.Storage;
using System;

namespace jalsaTix.Views
{
    public partial class PopupSubscriptionReminder : Popup
    {
        /// <summary>
        /// Static, so it reflects the most recent instance; it is set in the constructor before the
        /// popup is opened.
        /// </summary>
        private static bool s_isVisible;

        public static bool IsVisible => s_isVisible;

        public event EventHandler? SubscribeClicked;
        public event EventHandler? ViewAllPlansClicked;
        public event EventHandler? RemindLaterClicked;

        public PopupSubscriptionReminder()
        {
            InitializeComponent();

            s_isVisible = true;
            Closed += OnClosed;

            InitializePromoSubscriptionName();

            AnalyticsService.TrackSubscriptionReminderShown();
        }

        private void InitializePromoSubscriptionName()
        {
            // Try to get the promo subscription name first
            string subscriptionName = Subscriptions.Subscriptions.Instance.GetPromoSubscriptionName();

            // If empty, get name from SubscriptionsViewModel
            if (string.IsNullOrWhiteSpace(subscriptionName))
            {
                // Falls back to the view model's item name; an unknown id leaves the label hidden
                // rather than empty.
                string productId = Subscriptions.Subscriptions.Instance.GetPromoSubscriptionId();
                var viewModel = new SubscriptionsViewModel();
                subscriptionName = viewModel.GetSubscriptionItemsByProductId(productId)?.Name ?? string.Empty;
            }

            LabelPromoSubscriptionName.Text = subscriptionName;
            LabelPromoSubscriptionName.IsVisible = !string.IsNullOrWhiteSpace(subscriptionName);
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Update last shown time when closed
            Preferences.Default.Set("SubscriptionReminderLastShown", DateTime.UtcNow);
            // Increment counter
            int countShown = Preferences.Default.Get("SubscriptionReminderCountShown", 0);
            // Counts every close, whichever button or dismissal caused it; ShouldShowReminder
            // stops at 20.
            Preferences.Default.Set("SubscriptionReminderCountShown", countShown + 1);

            // Cleared only on close, so a popup built but never closed keeps IsVisible true.
            s_isVisible = false;

            // Unsubscribe from event handlers
            SubscribeClicked = null;
            ViewAllPlansClicked = null;
            RemindLaterClicked = null;
        }

        private async void OnSubscribeClicked(object? sender, EventArgs e)
        {
            // Update last shown time
            Preferences.Default.Set("SubscriptionReminderLastShown", DateTime.UtcNow);

            // Track event
            AnalyticsService.TrackSubscriptionReminderSubscribeClicked();

            // Closing first fires OnClosed, which clears SubscribeClicked, so the invoke below
            // reaches no handler; Subscribe runs after the popup is gone.
            await CloseAsync();

            // Invoke event
            SubscribeClicked?.Invoke(this, EventArgs.Empty);

            Subscribe();
        }

        private async void Subscribe()
        {
            // Subscribe to promo subscription
            string productId = Subscriptions.Subscriptions.Instance.GetPromoSubscriptionId();

            // Determine which payment system to use based on whether this is a TBank subscription
            if (productId.Contains("_talvetec_", System.StringComparison.OrdinalIgnoreCase))
            {
                // Product ids containing "_talvetec_" go through the TBank route; all others go
                // through the store purchase.
                await TBankPaymentHelper.StartTBankSubscriptionAsync(
                    subscriptionId: productId);
            }
            else
            {
                Subscriptions.Subscriptions.Instance.PurchaseProduct(productId, this);
            }
        }

        private async void OnViewAllPlansClicked(object? sender, EventArgs e)
        {
            // Update last shown time
            Preferences.Default.Set("SubscriptionReminderLastShown", DateTime.UtcNow);

            // Track event
            AnalyticsService.TrackEvent("SubscriptionReminderViewAllPlansClicked");

            // Invoke event
            ViewAllPlansClicked?.Invoke(this, EventArgs.Empty);
        }

        private async void OnRemindLaterClicked(object? sender, EventArgs e)
        {
            // Update last shown time
            Preferences.Default.Set("SubscriptionReminderLastShown", DateTime.UtcNow);

            // Track event
            AnalyticsService.TrackSubscriptionReminderLaterClicked();

            // Invoke event
            RemindLaterClicked?.Invoke(this, EventArgs.Empty);

            await CloseAsync();
        }

        // Static method to check if reminder should be shown
        public static bool ShouldShowReminder()
        {
            // Always check in real time
            if (Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
                return false;

            int countShown = Preferences.Default.Get("SubscriptionReminderCountShown", 0);
            // A missing value reads as DateTime.MinValue, which doubles as the "never shown"
            // marker; the close handler always writes a real time, so this branch only runs before
            // the first close.
            DateTime lastShown = Preferences.Default.Get("SubscriptionReminderLastShown", DateTime.MinValue);

            // If never shown before
            if (lastShown == DateTime.MinValue)
            {
                DateTime firstLaunch = Preferences.Default.Get("FirstLaunchDate", DateTime.MinValue);

                // The first call on a fresh install only records the date, so at least one more
                // call after a day is needed before anything shows.
                if (firstLaunch == DateTime.MinValue)
                {
                    // First launch - set the date but don't show reminder yet
                    Preferences.Default.Set("FirstLaunchDate", DateTime.UtcNow);
                    return false;
                }

                // Show after 1 day from first launch
                if (DateTime.UtcNow - firstLaunch > TimeSpan.FromDays(1))
                    return true;

                return false;
            }

            // Show again after 5 days if less than 20
            if (DateTime.UtcNow - lastShown > TimeSpan.FromDays(5) && countShown < 20)
                return true;

            return false;
        }
    }
}
