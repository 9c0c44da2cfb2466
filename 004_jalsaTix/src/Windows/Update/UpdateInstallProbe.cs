/*
 * Read-only checks of the current UI and app state, used by the update logic. They test whether
 * one of a fixed set of screens is in the main window's navigation or modal stacks, whether data
 * writes or a payment are in progress, and whether the active inline form has unsaved edits. They
 * also pick the page that should host a prompt. Only the first application window is inspected.
 * With no window or root page, the checks report false and the host is null.
 */
using System.Linq;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.Services.TBankPayment;
using jalsaTix.ViewModels;
using jalsaTix.Views;
using Microsoft.Maui.Controls;

namespace jalsaTix.Windows.Update;

#pragma warning disable MA0048
internal static class UpdateInstallProbe
{
    public static bool IsSuppressingScreenActive()
    {
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (root is null)
        {
            return false;
        }

        if (ContainsSuppressingScreen(root))
        {
            return true;
        }

        // The modal stack is copied to an array before scanning, so the check runs over a
        // snapshot.
        return root.Navigation.ModalStack.ToArray().Any(ContainsSuppressingScreen);
    }

    public static bool IsWriteOperationInProgress()
    {
        return DataOperationTracker.IsBusy || BaseViewModel.HasPendingWrites;
    }

    public static bool HasUnsavedInput()
    {
        // Comparing with true makes a missing active form or view model count as no unsaved input.
        return InlineFormCoordinator.Current.Active?.ViewModel?.IsDirty() == true;
    }

    public static bool IsPaymentActive()
    {
        return PaymentActivityTracker.IsActive;
    }

    public static Page? HostPage()
    {
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (root is null)
        {
            return null;
        }

        // The topmost modal page wins over the root. If it is a NavigationPage, its current page
        // is used, falling back to the navigation page itself.
        var host = root.Navigation.ModalStack.LastOrDefault() ?? root;
        return host is NavigationPage navigation
            ? navigation.CurrentPage ?? host
            : host;
    }

    private static bool ContainsSuppressingScreen(Page page)
    {
        // For a NavigationPage, every page in its stack is checked, not only the visible one, so a
        // covered screen still suppresses.
        return page is NavigationPage navigation
            ? navigation.Navigation.NavigationStack.ToArray().Any(IsSuppressingScreen)
            : IsSuppressingScreen(page);
    }

    private static bool IsSuppressingScreen(Page page)
    {
        return page is VaultFirstRunPage
               or VaultRestoreWebDavPage
               or MasterPasswordPage
               or PinSettingPage
               or ForgotPINPage
               or ForgotMasterPassPage
               or VaultUpdatingPage;
    }
}
#pragma warning restore MA0048
