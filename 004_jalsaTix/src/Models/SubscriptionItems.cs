/*
 * Display model for one tariff card: raw strings and numbers set by the caller, plus computed
 * flags and texts the card binds to. The device and discount texts are empty when their value is
 * not positive. A trial is shown only when there is no introductory offer.
 */
using jalsaTix.Resources;
using System;

namespace jalsaTix.Models
{
    public class SubscriptionItems
    {
        public string Name { get; set; }
        public string ProductId { get; set; }
        public string Features { get; set; }
        public string Price { get; set; }
        public string TrialPeriod { get; set; }
        public string TrialPeriod2 { get; set; }
        public string TrialPeriodFree { get; set; }
        public string TrialPeriodDays { get; set; }
        public int MaxDevices { get; set; }

        public string MaxDevicesText
        {
            get
            {
                if (MaxDevices > 0)
                    return string.Format(AppResource.SubscriptionMaxDevicesFormat, MaxDevices);

                return string.Empty;
            }
        }

        public bool HasMaxDevices => MaxDevices > 0;

        /// <summary>
        /// Example: TrialPeriodDays "7" with both IntroductoryPeriod and IntroductoryPrice set
        /// gives false. If either intro field is cleared, it becomes true.
        /// </summary>
        public bool HasTrialPeriod => !string.IsNullOrEmpty(TrialPeriodDays) && !HasIntroductoryPeriod;
        public string BackgroundImageFileName { get; set; } = string.Empty;
        public string FullPrice { get; set; }

        public float Discount { get; set; }

        public string DiscountText
        {
            get
            {
                // Math.Round uses banker's rounding, so a Discount of 14.5 shows as 14 and 14.6
                // shows as 15.
                if (Discount > 0f)
                    return string.Format(AppResource.SubscriptionDiscountFormat, Math.Round(Discount));

                return string.Empty;
            }
        }

        public bool HasDiscount => Discount > 0f;

        public string IntroductoryPrice { get; set; }
        public string IntroductoryPeriod { get; set; }
        public bool HasIntroductoryPeriod => !string.IsNullOrEmpty(IntroductoryPeriod) && !string.IsNullOrEmpty(IntroductoryPrice);
        public bool HasBackgroundImage => !string.IsNullOrEmpty(BackgroundImageFileName);
        public bool HasNotBackgroundImage => !HasBackgroundImage;
    }
}
