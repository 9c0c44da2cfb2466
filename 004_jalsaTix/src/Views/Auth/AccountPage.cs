using jalsaTix.Views.Auth;

namespace jalsaTix.Views.Auth;

/// <summary>
/// Container that hosts <see cref="AccountWindowView"/> as a navigation-stack page.
/// The back button routes through the view's close path.
/// </summary>
public sealed class AccountPage : ContentPage
{
    private readonly AccountWindowView m_view;

    public AccountPage(AccountWindowView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        m_view = view;
        NavigationPage.SetHasNavigationBar(this, false);
        this.SetDynamicResource(BackgroundColorProperty, "StandartBackgroundColor");
        Content = view;
    }

    public AccountWindowView View => m_view;

    /// <summary>
    /// Always returns true, so the system never pops this page itself; the view either handles back
    /// or is dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (!m_view.TryHandleBack())
        {
            m_view.Dismiss();
        }
        return true;
    }
}
