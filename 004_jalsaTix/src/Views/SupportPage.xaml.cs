/*
 * Hosts the support pane on a page without a navigation bar and passes the page's appearing and
 * disappearing events and the review-availability check on to the pane.
 */
using jalsaTix.Resources;
using jalsaTix.Views.Panes;

namespace jalsaTix.Views;

public partial class SupportPage : ContentPage
{
    public SupportPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        InitializeComponent();
    }

    public void CheckReviewAvailability()
    {
        SupportPane.CheckReviewAvailability();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SupportPane.OnPaneAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        SupportPane.OnPaneDisappearing();
    }
}
