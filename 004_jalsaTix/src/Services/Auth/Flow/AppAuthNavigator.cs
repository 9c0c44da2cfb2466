/*
 * Drives auth-flow navigation by building page stacks and either replacing the window's root page
 * or pushing and popping pages and modals. Every root replacement goes through SetRootPageAsync,
 * which assigns the first window's page on the UI dispatcher. Pages are pushed without animation
 * onto a NavigationPage before it becomes the root, so the last page pushed is shown on top.
 * Completing or cancelling PIN setup chooses a modal pop or a normal pop by checking whether the
 * page is the root of a modal NavigationPage.
 */
using jalsaTix.Services;
using jalsaTix.Services.QuickAccess;
using jalsaTix.ViewModels;
using jalsaTix.Views;
using jalsaTix.ItemDataLib.QuickAccess;

namespace jalsaTix.Services.Auth.Flow;

public sealed class AppAuthNavigator : IAuthNavigator
{
    public async Task ShowMasterPasswordCreateAsync()
    {
        var settingsViewModel = new SettingsViewModel(true);
        // The PIN locker stays at the bottom of the stack, with PIN setup and then the master
        // password page pushed above it. Finishing the master password therefore pops back to PIN
        // setup, and finishing PIN setup pops back to the locker.
        var rootPage = new NavigationPage(new PinLockerPage(settingsViewModel, ShowedPage.None));
        await rootPage.Navigation.PushAsync(CreatePinSetupPage(PinSetupContext.FirstRun), false);
        var masterPasswordPage = new MasterPasswordPage(true);
        await rootPage.Navigation.PushAsync(masterPasswordPage, false);
        await SetRootPageAsync(rootPage);
    }

    public Task ShowWebDavRestoreAsync(Page from) => from.Navigation.PushAsync(new VaultRestoreWebDavPage());

    public Task CompleteMasterPasswordAsync(Page page) => page.Navigation.PopAsync(false);

    public Task ReturnToFirstRunAsync(Page page)
        => SetRootPageAsync(new NavigationPage(new VaultFirstRunPage()));

    public async Task ShowPinSetupAfterRestoreAsync()
    {
        // Requests a discount mirror refresh, giving restore as the reason, before the PIN setup
        // root is shown.
        Services.QuickAccess.DiscountQuickAccessService
            .RequestRefresh(ItemDataLib.QuickAccess.DiscountMirrorRefreshReason.Restore);
        await SetRootPageAsync(await CreatePinSetupRootPageAsync(ShowedPage.None, PinSetupContext.AfterRestore));
    }

    public async Task ShowPinSetupAfterMasterPasswordAsync(Page from, bool isRootFlow, ShowedPage showedPage)
    {
        // The root flow replaces the whole window. Otherwise the PIN page opens modally inside its
        // own NavigationPage, which IsModalRoot later detects so that completion pops the modal.
        if (isRootFlow)
        {
            await SetRootPageAsync(
                await CreatePinSetupRootPageAsync(showedPage, PinSetupContext.AfterMasterPassword));
        }
        else
        {
            var pinPage = new PinSettingPage(PinSetupContext.AfterMasterPassword);
            await from.Navigation.PushModalAsync(new NavigationPage(pinPage), false);
        }
    }

    public Task CompletePinSetupAsync(Page page, PinSetupContext context)
    {
        return IsModalRoot(page) ? page.Navigation.PopModalAsync(false) : page.Navigation.PopAsync(false);
    }

    public Task CancelPinSetupAsync(Page page)
    {
        return IsModalRoot(page) ? page.Navigation.PopModalAsync(false) : page.Navigation.PopAsync(false);
    }

    public async Task ShowUnlockedAsync(ShowedPage showedPage)
        => await SetRootPageAsync(await App.CreatePostUnlockRootPageAsync(showedPage));

    public Task ShowMasterPasswordUnlockAsync(Page from,
                                              MasterUnlockReason reason,
                                              ShowedPage showedPage,
                                              bool returnToQuickAccess)
    {
        return from.Navigation.PushModalAsync(new NavigationPage(
            new ForgotPINPage(false, showedPage, returnToQuickAccess, reason)), false);
    }

    public Task ShowVaultResetAsync(Page from)
    {
        return from.Navigation.PushModalAsync(new NavigationPage(new ForgotMasterPassPage()), false);
    }

    public Task AfterVaultResetAsync()
    {
        // Without a current App instance, nothing happens and a completed task is returned.
        return Application.Current is App app
            ? app.ResetStackNavigationPagesAsync()
            : Task.CompletedTask;
    }

    public Task ReturnToQuickAccessAsync()
    {
        return Application.Current is App app
            ? app.ReturnToQuickAccessAsync()
            : Task.CompletedTask;
    }

    public void ExitApp() => CloseApplicationBase.CloseApplication();

    private static async Task<NavigationPage> CreatePinSetupRootPageAsync(
        ShowedPage showedPage, PinSetupContext setupContext)
    {
        var settingsViewModel = new SettingsViewModel(true);
        var rootPage = new NavigationPage(new PinLockerPage(settingsViewModel, showedPage));
        await rootPage.Navigation.PushAsync(CreatePinSetupPage(setupContext), false);
        return rootPage;
    }

    private static PinSettingPage CreatePinSetupPage(PinSetupContext setupContext)
    {
        return new PinSettingPage(setupContext);
    }

    /// <summary>
    /// True when the page is the RootPage of some NavigationPage on the modal stack, as when a page
    /// is wrapped and pushed modally.
    /// </summary>
    private static bool IsModalRoot(Page page)
        => page.Navigation.ModalStack.OfType<NavigationPage>()
            .Any(navigation => ReferenceEquals(navigation.RootPage, page));

    private static Task SetRootPageAsync(Page rootPage)
    {
        // Requires a running application with at least one window. The assignment is dispatched so
        // that callers on other threads still set the page on the UI thread.
        var application = Application.Current!;
        return application.Dispatcher.DispatchAsync(() => application.Windows[0].Page = rootPage);
    }
}
