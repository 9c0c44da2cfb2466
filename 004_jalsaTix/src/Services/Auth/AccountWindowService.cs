/*
 * Opens the account window inside an IAccountWindowHost found among the origin's ancestors, or
 * else as a modal AccountPage, and then awaits the view's Result. A static field holds the one
 * open view, and while it is set further calls return AlreadyOpen without showing anything. While
 * the window is open, a vault lock or a change of the first application window's Page property
 * calls Dismiss on the view on the main thread. The finally block unsubscribes both handlers,
 * closes only what was actually shown, releases the view, clears the field and then retries any
 * postponed page swap.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Services.Layout;
using jalsaTix.Services.Vault;
using jalsaTix.Views;
using jalsaTix.Views.Auth;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.Auth;

/// <summary>
/// Единственная точка открытия Аккаунт-окна. Показывает его в хосте
/// (<see cref="IAccountWindowHost"/>) или модальной страницей и не даёт
/// открыть второе окно, пока первое открыто. Блокировка хранилища или
/// смена страницы окна закрывают его.
/// </summary>
public static class AccountWindowService
{
    /// <summary>
    /// The view currently being shown, or null when no window is open; IsOpen and both event
    /// handlers read it.
    /// </summary>
    private static AccountWindowView? s_view;

    public static bool IsOpen => s_view is not null;

    public static async Task<AccountWindowResult> ShowAsync(
        Page origin,
        AccountWindowStart start,
        AuthFlowContext? context = null,
        VisualElement? returnFocusTo = null)
    {
        ArgumentNullException.ThrowIfNull(origin);

        if (IsOpen)
        {
            return new AccountWindowResult(AccountWindowResultKind.AlreadyOpen);
        }

        var host = FindHost(origin);
        var view = new AccountWindowView(AccountWindowMode.Picker, start,
            host is not null ? AccountWindowPresentation.Window : AccountWindowPresentation.Page, context);
        // Assigned before the first await, so a second call made while this one is still
        // presenting already sees IsOpen and returns AlreadyOpen.
        s_view = view;

        // Only the first application window is watched; if there is none, a vault lock is the only
        // event that dismisses the view.
        var window = Application.Current?.Windows.FirstOrDefault();
        VaultLockService.Locked += OnVaultLocked;
        if (window is not null) window.PropertyChanged += OnWindowPropertyChanged;

        AccountPage? page = null;
        var shown = false;
        try
        {
            if (host is not null)
            {
                shown = host.ShowAccountWindow(view, returnFocusTo);
                // The host refused to show the view; shown stays false, so finally skips closing
                // the host but still releases the view and clears s_view.
                if (!shown)
                {
                    return new AccountWindowResult(AccountWindowResultKind.AlreadyOpen);
                }
            }
            else
            {
                page = new AccountPage(view);
                await origin.Navigation.PushModalAsync(page, false);
                shown = true;
            }

            // The two handlers below call Dismiss on the view while this await is pending.
            return await view.Result;
        }
        finally
        {
            VaultLockService.Locked -= OnVaultLocked;
            if (window is not null) window.PropertyChanged -= OnWindowPropertyChanged;

            if (shown)
            {
                await CloseHostAsync(host, page, origin);
            }

            view.ReleaseResources();
            s_view = null;

            // Отложенную смену страницы повторяем после закрытия окна.
            await AdaptiveShellHost.RetryPostponedSwapAsync(ShowedPage.None);
        }
    }

    /// <summary>
    /// Checks origin itself first and then each Parent in turn; the first host found wins, and null
    /// sends ShowAsync down the modal page path.
    /// </summary>
    private static IAccountWindowHost? FindHost(Element? origin)
    {
        for (var element = origin; element is not null; element = element.Parent)
        {
            if (element is IAccountWindowHost host)
            {
                return host;
            }
        }

        return null;
    }

    private static async Task CloseHostAsync(IAccountWindowHost? host, AccountPage? page, Page origin)
    {
        if (host is not null)
        {
            host.CloseAccountWindow();
            return;
        }

        if (page is null)
        {
            return;
        }

        var modal = origin.Navigation.ModalStack;
        // Pops only when our page is still on top of the modal stack, so a page pushed above it is
        // not removed by mistake.
        if (modal.Count > 0 && ReferenceEquals(modal[^1], page))
        {
            try
            {
                await origin.Navigation.PopModalAsync(false);
            }
            catch (Exception ex)
            {
                // The error is only traced, so finally in ShowAsync still releases the view and
                // clears s_view.
                System.Diagnostics.Trace.WriteLine($"[AccountWindowService] PopModalAsync error: {ex.Message}");
            }
        }
    }

    private static void OnVaultLocked(object? sender, LockReason reason)
    {
        // The callback reads s_view when it runs, so it does nothing if the window has already
        // closed.
        MainThread.BeginInvokeOnMainThread(() => s_view?.Dismiss());
    }

    private static void OnWindowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Window.Page))
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => s_view?.Dismiss());
    }
}
