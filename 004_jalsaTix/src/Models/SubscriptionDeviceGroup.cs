/*
 * Represents a selectable device-count option on the subscription page. The title is resolved
 * once, at construction, from app resources. One and three devices have their own strings, and any
 * other count goes through the max-devices format string. Only IsSelected raises PropertyChanged,
 * and only when its value actually changes, so the width properties set by the page do not notify
 * bindings.
 */
using jalsaTix.Resources;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace jalsaTix.Models
{
    public class SubscriptionDeviceGroup : INotifyPropertyChanged
    {
        private bool m_isSelected;
        public int MaxDevices { get; }
        public string Title { get; }

        /// <summary>Width of this group's column on the subscription page; set by the page.</summary>
        public double AvailableWidth { get; set; }

        /// <summary>Widest the group may draw: the page's visible tariffs column.</summary>
        public double UploadMaxWidth { get; set; }

        public bool IsSelected
        {
            get => m_isSelected;
            set
            {
                if (m_isSelected == value)
                    return;

                m_isSelected = value;
                OnPropertyChanged();
            }
        }

        public SubscriptionDeviceGroup(int maxDevices)
        {
            MaxDevices = maxDevices;
            // Title is get-only and never recomputed, so a later change of culture leaves the text
            // built here.
            Title = FormatTitle(maxDevices);
        }

        private static string FormatTitle(int maxDevices)
        {
            return maxDevices switch
            {
                1 => AppResource.SubscriptionDevicesOne,
                3 => AppResource.SubscriptionDevicesThree,
                _ => string.Format(AppResource.SubscriptionMaxDevicesFormat, maxDevices)
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
