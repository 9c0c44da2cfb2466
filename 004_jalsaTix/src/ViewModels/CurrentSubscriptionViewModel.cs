/*
 * Builds a read-only summary of the current subscription for display. The constructor reads the
 * Subscriptions singleton once and copies the plan name, device limit and active state into
 * get-only properties, so the values do not follow later subscription changes. An active plan
 * shows green with the active text, any other state red with the inactive text. Description and
 * Features keep their empty defaults.
 */
using jalsaTix.Resources;
using jalsaTix.Subscriptions;
using System.ComponentModel;


namespace jalsaTix.ViewModels
{
    public class CurrentSubscriptionViewModel : INotifyPropertyChanged
    {
        public string SubscriptionName { get; }
        public string Description { get; } = string.Empty;
        public string StatusText { get; }
        public string Features { get; } = string.Empty;
        public Color StatusColor { get; }
        public int MaxDevices { get; }
        public bool HasMaxDevices => MaxDevices > 0;
        public string MaxDevicesText { get; } = string.Empty;

        public CurrentSubscriptionViewModel()
        {
            jalsaTix.Subscriptions.Subscriptions subscriptions = jalsaTix.Subscriptions.Subscriptions.Instance;

            SubscriptionName = subscriptions.SubscriptionName;
            MaxDevices = subscriptions.CurrentSubscriptionMaxDevices;
            // A zero or negative limit leaves MaxDevicesText empty, matching HasMaxDevices being
            // false; e.g. a limit of 3 gives the formatted text and true.
            if (0 < MaxDevices)
                MaxDevicesText = string.Format(AppResource.SubscriptionCurrentMaxDevicesFormat, MaxDevices);

            if (subscriptions.IsSubscriptionActive())
            {
                StatusText = AppResource.SubscriptionActive;
                StatusColor = Colors.Green;
                return;
            }

            StatusText = AppResource.SubscriptionInactive;
            StatusColor = Colors.Red;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
