/*
 * Shows the first-run choice between creating a new vault and restoring one over WebDAV. The
 * constructor resolves the flow context, gives it to the brand frame and fills the card texts for
 * the current layout. Both buttons log the chosen flow to the analytics funnel, except in sandbox
 * mode, and then navigate through one shared guard.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Views.Auth;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views;

public partial class VaultFirstRunPage : ContentPage
{
    private readonly AuthFlowContext m_context;
    /// <summary>
    /// Stays true while a navigation is awaited, so a second tap neither logs a choice nor starts
    /// another navigation.
    /// </summary>
    private bool m_isNavigating;

    public VaultFirstRunPage(AuthFlowContext? context = null)
    {
        m_context = AuthFlowContext.OrProduction(context);
        InitializeComponent();
        BrandFrame.FlowContext = m_context;
        // Texts are filled once here; later layout switches reach ApplyTexts through
        // OnLayoutChanged.
        ApplyTexts(BrandFrame.CurrentLayout);
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
    }

    protected override bool OnBackButtonPressed()
    {
        return AuthSystemBack.OnBackOnRootSetupScreen(m_context);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (!m_context.IsSandbox)
        {
            AnalyticsFunnel.Start();
        }
    }

    private async void OnClickedCreate(object? sender, EventArgs e)
    {
        ChooseFlow("create");
        await NavigateOnceAsync(() => m_context.Navigator.ShowMasterPasswordCreateAsync());
    }

    private async void OnClickedRestore(object? sender, EventArgs e)
    {
        ChooseFlow("restore");
        await NavigateOnceAsync(() => m_context.Navigator.ShowWebDavRestoreAsync(this));
    }

    private void ChooseFlow(string flow)
    {
        // Runs before NavigateOnceAsync sets the flag, so a tap during a pending navigation is not
        // counted.
        if (!m_isNavigating && !m_context.IsSandbox)
        {
            AnalyticsFunnel.ChooseFlow(flow);
        }
    }

    private async void OnSiteLinkClicked(object? sender, EventArgs e)
    {
        await AuthBrandFrame.OpenSiteAsync();
    }

    private void OnLayoutChanged(object? sender, AuthLayout layout)
    {
        ApplyTexts(layout);
    }

    private async Task NavigateOnceAsync(Func<Task> navigate)
    {
        if (m_isNavigating)
        {
            return;
        }

        m_isNavigating = true;
        try
        {
            await navigate();
        }
        finally
        {
            // Cleared in finally, so the buttons work again even if the navigation throws.
            m_isNavigating = false;
        }
    }

    private void ApplyTexts(AuthLayout layout)
    {
        // Compact adds a 30-unit top margin and short texts; the site link is hidden only in
        // TwoColumn.
        bool isCompact = layout == AuthLayout.Compact;
        TitleBlock.Margin = isCompact ? new Thickness(0, 30, 0, 0) : new Thickness(0);
        CardCreate.Title = AppResource.VaultFirstRunCreateButton;
        CardCreate.Description = isCompact ? AppResource.AuthStartCreateTextShort : AppResource.AuthStartCreateText;
        CardRestore.Title = isCompact ? AppResource.AuthStartRestoreTitleShort : AppResource.VaultFirstRunRestoreButton;
        CardRestore.Description = isCompact ? AppResource.AuthStartRestoreTextShort : AppResource.AuthStartRestoreText;
        ButtonSiteLink.IsVisible = layout != AuthLayout.TwoColumn;
    }
}
