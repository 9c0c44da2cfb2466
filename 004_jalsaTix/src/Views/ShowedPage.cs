/*
 * Names special pages, such as subscription and price reminders, with None meaning no page.
 */
using System.Net.Http.Json;
using static Microsoft.Maui.ApplicationModel.Permissions;


namespace jalsaTix.Views
{
    public enum ShowedPage
    {
        None,
        SubscriptionNewYearPage,
        PriceIncreaseReminderPage,
        DiscountCards
    }
}
