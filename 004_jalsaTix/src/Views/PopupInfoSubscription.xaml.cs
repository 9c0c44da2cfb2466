/*
 * Shows a subscription popup whose static flag reports whether one is open, raises an event when a
 * subscription is chosen, and opens an external store page. Closing clears the flag and drops all
 * event subscribers.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;
using Microsoft.Maui.ApplicationModel; // Для Launcher

namespace jalsaTix.Views;

public partial class PopupInfoSubscription : Popup
{
    /// <summary>
    /// Shared by all instances, so if two popups are open, closing either one reports false.
    /// </summary>
    private static bool s_isVisible;
    public static bool IsVisible => s_isVisible;

    public event EventHandler SelectSubscriptionClicked;

    public PopupInfoSubscription()
    {
        InitializeComponent();

        s_isVisible = true;
        Closed += OnClosed;
    }

    private void OnClosed(object sender, EventArgs e)
    {
        s_isVisible = false;
        // After close, select clicks notify no one.
        SelectSubscriptionClicked = null;
    }

    private void OnSelectClicked(object sender, EventArgs e)
    {
        SelectSubscriptionClicked?.Invoke(this, EventArgs.Empty);
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void OnRuStoreTapped(object sender, TappedEventArgs e)
    {
        // Открываем внешнюю ссылку на RuStore
        await Launcher.OpenAsync(new Uri("https://www.rustore.ru/catalog/app/com.pellaza.jalsatix.family"));
    }

    private void OnRuStoreTappedBtn(object sender, EventArgs e)
    {
        // Passing null is harmless because the tap handler ignores its arguments.
        OnRuStoreTapped(this, null);
    }
}
