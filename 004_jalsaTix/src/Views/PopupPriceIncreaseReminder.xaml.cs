using CommunityToolkit.Maui.Views;
using jalsaTix.Views.Behaviors;
using jalsaTix.Subscriptions;
using jalsaTix.Services.TBankPayment;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using jalsaTix.Resources;
using jalsaTix.Services;

namespace jalsaTix.Views;

/// <summary>
/// Диалог напоминания о повышении цены подписки
/// </summary>
public partial class PopupPriceIncreaseReminder
{
    /// <summary>
    /// Static, so it tracks whether any instance of this popup is open; set in the constructor and
    /// cleared only in OnClosed, so a popup built but never shown keeps it true.
    /// </summary>
    private static bool s_isVisible = false;

    /// <summary>
    /// Проверяет, видимо ли окно в данный момент
    /// </summary>
    public static bool IsVisible => s_isVisible;

    /// <summary>
    /// Событие нажатия на кнопку оформления подписки
    /// </summary>
    public event EventHandler? SubscribeClicked;
    /// <summary>
    /// Событие нажатия на кнопку "Еще подписки"
    /// </summary>
    public event EventHandler? ViewAllPlansClicked;
    /// <summary>
    /// Событие нажатия на кнопку "Напомнить позже"
    /// </summary>
    public event EventHandler? RemindLaterClicked;

    // Дата окончания скидки (25 января 2026, 23:59:59 UTC)
    private static readonly DateTime PromotionEndDate = new DateTime(2026, 1, 25, 23, 59, 59, DateTimeKind.Utc);

    /// <summary>
    /// Конструктор для диалога напоминания о повышении цены подписки
    /// </summary>
    public PopupPriceIncreaseReminder()
    {
        InitializeComponent();
        s_isVisible = true;

        // Every way out of the popup ends here, so the show counter and last-shown time are
        // updated once per close whichever button was used.
        this.Closed += OnClosed;

        // Дополнительная явная установка текста для гарантии локализации
        lblTitle.Text = AppResource.PriceIncreaseReminderTitle;
        // Values are assigned here after InitializeComponent, so they override anything set in the
        // markup.
        lblOldPriceLabel.Text = AppResource.PriceIncreaseReminderOldPrice;
        lblNewPriceLabel.Text = AppResource.PriceIncreaseReminderNewPrice;
        lblDeadline.Text = AppResource.PriceIncreaseReminderDeadline;
        lblDescription.Text = AppResource.PriceIncreaseReminderDesc;
        btnSubscribe.Text = AppResource.PriceIncreaseReminderSubscribe;

        // Counted at construction, not when the popup appears on screen.
        Services.AnalyticsService.TrackEvent("PriceIncreaseReminderShown");
    }

    /// <summary>
    /// Обработчик события при закрытии окна
    /// </summary>
    /// <param name="sender">Объект, который инициировал событие</param>
    /// <param name="e">Параметры события</param>
    private void OnClosed(object? sender, EventArgs e)
    {
        // Written again on close even though the button handlers already saved it, so closing
        // without a button still starts the daily wait.
        Preferences.Default.Set("PriceIncreaseReminderLastShown", DateTime.UtcNow);
        int count = Preferences.Default.Get("PriceIncreaseReminderCountShown", 0);
        Preferences.Default.Set("PriceIncreaseReminderCountShown", count + 1);
        s_isVisible = false;
        // Clearing the subscribers after close means handlers raised after CloseAsync would find
        // no listener, so OnSubscribeClicked depends on its own Subscribe call rather than on
        // SubscribeClicked.
        SubscribeClicked = null;
        ViewAllPlansClicked = null;
        RemindLaterClicked = null;
    }

    /// <summary>
    /// Обработчик события нажатия на кнопку оформления подписки в диалоге о повышении цен
    /// </summary>
    /// <param name="sender">Объект, который инициировал событие</param>
    /// <param name="e">Параметры события</param>
    private async void OnSubscribeClicked(object? sender, EventArgs e)
    {
        Preferences.Default.Set("PriceIncreaseReminderLastShown", DateTime.UtcNow);
        Services.AnalyticsService.TrackEvent("PriceIncreaseReminderSubscribeClicked");
        // The popup closes before the purchase flow starts, so the payment screen is not opened
        // underneath it.
        await this.CloseAsync();
        SubscribeClicked?.Invoke(this, EventArgs.Empty);
        Subscribe();
    }

    /// <summary>
    /// Обработчик оформления подписки
    /// </summary>
    private async void Subscribe()
    {
        // Открываем окно оплаты Т-Банка
        string subscriptionId = jalsaTix.Subscriptions.Subscriptions.Instance.GetMonthlySubscriptionSoldId();
        // Identifiers containing this marker go through the T-Bank payment helper; every other
        // identifier goes to the store purchase in the else branch.
        if (subscriptionId.Contains("_talvetec_", StringComparison.OrdinalIgnoreCase))
        {
            await TBankPaymentHelper.StartTBankSubscriptionAsync(
                null,
                subscriptionId,
                null,
                null,
                null
            );
        }
        else
        {
            // Для остальных магазинов используем стандартный метод
            jalsaTix.Subscriptions.Subscriptions.Instance.PurchaseProduct(subscriptionId, this);
        }
    }

    /// <summary>
    /// Обработчик события нажатия на кнопку "Ещё подписки" в диалоге о повышении цен
    /// </summary>
    /// <param name="sender">Объект, который инициировал событие</param>
    /// <param name="e">Параметры события</param>
    private async void OnViewAllPlansClicked(object? sender, EventArgs e)
    {
        Preferences.Default.Set("PriceIncreaseReminderLastShown", DateTime.UtcNow);
        Services.AnalyticsService.TrackEvent("PriceIncreaseReminderViewAllPlansClicked");
        // This button does not close the popup itself; closing is left to whoever handles
        // ViewAllPlansClicked.
        ViewAllPlansClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Обработчик события нажатия на кнопку "Напомнить позже" в диалоге о повышении цен
    /// </summary>
    /// <param name="sender">Объект, который инициировал событие</param>
    /// <param name="e">Параметры события</param>
    private async void OnRemindLaterClicked(object? sender, EventArgs e)
    {
        Preferences.Default.Set("PriceIncreaseReminderLastShown", DateTime.UtcNow);
        Services.AnalyticsService.TrackEvent("PriceIncreaseReminderLaterClicked");
        RemindLaterClicked?.Invoke(this, EventArgs.Empty);
        // Unlike subscribe, the event is raised before closing, so listeners run while the popup
        // is still open.
        await this.CloseAsync();
    }

    /// <summary>
    /// Проверяет, активна ли акция повышения цен
    /// </summary>
    /// <returns>true, если акция активна</returns>
    public static bool IsPromotionActive()
    {
        // Strictly before: at exactly the end instant the promotion counts as over.
        return DateTime.UtcNow < PromotionEndDate;
    }

    /// <summary>
    /// Проверяет, нужно ли показывать диалог о повышении цен
    /// </summary>
    /// <returns>true, если нужно показать диалог</returns>
    public static bool ShouldShowReminder()
    {
        if (!IsPromotionActive())
        {
            return false;
        }

        // Проверяем активную подписку
        if (Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
        {
            return false;
        }

        // Проверяем последнее время показа
        DateTime lastShown = Preferences.Default.Get("PriceIncreaseReminderLastShown", DateTime.MinValue);
        
        // Для первого запуска (нет сохраненного значения) ждем 15 минут
        if (lastShown == DateTime.MinValue)
        {
            // Проверяем, когда было первое использование
            DateTime firstLaunch = Preferences.Default.Get("FirstLaunchDate", DateTime.MinValue);
            // The first call only records the first launch time and returns false, so the popup
            // never appears on the first check after install.
            if (firstLaunch == DateTime.MinValue)
            {
                Preferences.Default.Set("FirstLaunchDate", DateTime.UtcNow);
                return false; // Первый запуск, не показываем сразу
            }
            
            // Проверяем прошло ли больше 15 минут с первого запуска
            if ((DateTime.UtcNow - firstLaunch).TotalMinutes <= 15)
            {
                // Waits more than 15 minutes, e.g. first launch at 10:00 UTC allows a show from
                // just after 10:15.
                return false;
            }
        }
        else
        {
            // Повторяем каждый день
            if ((DateTime.UtcNow - lastShown).TotalDays <= 1)
            {
                // At least a full day must pass, e.g. last shown 09:00 Monday means the next show
                // is possible only after 09:00 Tuesday.
                return false;
            }
        }

        return true;
    }
}
