/*
 * Shows the current subscription page full-screen without a navigation bar, bound to a new view
 * model, and switches between the compact margins from XAML and a centered fixed-width column as
 * the page width changes. A static flag is set when the page is built and cleared when Close is
 * tapped.
 */
using jalsaTix.ViewModels;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views;

public partial class CurrentSubscriptionPage : ContentPage
{
    private const double ContentMaxWidth = 640;
    private const double WideSideGutter = 35;

    /// <summary>
    /// Shared by every instance. It is cleared only by the Close button, so leaving the page
    /// another way keeps it true.
    /// </summary>
    private static bool s_isVisible;
    public static bool IsVisiblePage => s_isVisible;

    private Thickness m_compactCardMargin;
    private Thickness m_compactButtonMargin;
    private Thickness m_compactNoteMargin;
    /// <summary>
    /// Null until the first valid size, so the first sizing always applies one layout.
    /// </summary>
    private bool? m_isWide;

    public CurrentSubscriptionPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        s_isVisible = true;
        InitializeComponent();
        BindingContext = new CurrentSubscriptionViewModel();

        // Read after InitializeComponent so that the compact layout can be restored exactly when
        // the page narrows again.
        m_compactCardMargin = BenefitsCard.Margin;
        m_compactButtonMargin = CloseButton.Margin;
        m_compactNoteMargin = CancelNote.Margin;
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Before layout the width is not yet positive, so there is nothing to measure.
        if (Width <= 0)
        {
            return;
        }

        // For example, at 800 wide the column becomes 640 wide and centered, and side margins are
        // zeroed while top and bottom are kept.
        bool isWide = Width >= 710;
        if (m_isWide == isWide)
        {
            return;
        }

        m_isWide = isWide;

        if (isWide)
        {
            ContentColumn.WidthRequest = ContentMaxWidth;
            ContentColumn.HorizontalOptions = LayoutOptions.Center;
            BenefitsCard.Margin = new Thickness(0, m_compactCardMargin.Top, 0, m_compactCardMargin.Bottom);
            CloseButton.Margin = new Thickness(0, m_compactButtonMargin.Top, 0, m_compactButtonMargin.Bottom);
            CancelNote.Margin = new Thickness(0, m_compactNoteMargin.Top, 0, m_compactNoteMargin.Bottom);
        }
        else
        {
            // A request of -1 clears the fixed width so the column fills the page.
            ContentColumn.WidthRequest = -1;
            ContentColumn.HorizontalOptions = LayoutOptions.Fill;
            BenefitsCard.Margin = m_compactCardMargin;
            CloseButton.Margin = m_compactButtonMargin;
            CancelNote.Margin = m_compactNoteMargin;
        }
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        // Errors are swallowed because an exception escaping an async void handler would go
        // unobserved by any caller.
        try
        {
            s_isVisible = false;
            if (Navigation?.ModalStack?.Count > 0)
            {
                await Navigation.PopModalAsync(false);
            }
        }
        catch (Exception)
        {
        }
    }
}
