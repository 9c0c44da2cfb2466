using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Forms;
using jalsaTix.Views;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Services.Layout
{
    /// <summary>
    /// Builds the root page for a responsive band and swaps it at idle
    /// when crossing the Compact boundary.
    /// </summary>
    public static class AdaptiveShellHost
    {
        private static AdaptiveLayoutChangedEventArgs? _postponedChange;

        /// <summary>
        /// True when a Compact boundary swap is deferred (modal/account open).
        /// </summary>
        public static bool IsSwapPostponed => _postponedChange != null;

        /// <summary>
        /// Single-Pane shell on Compact; Three-Pane shell on wide bands.
        /// </summary>
        public static Page BuildRoot(ShowedPage showedPage, AdaptiveLayout layout)
        {
            // A new page is built each time. Compact uses the single-pane MainPage, and wider
            // bands use the three-pane shell.
            return layout.IsCompact
                ? new MainPage(showedPage)
                : new AdaptiveShellPage(showedPage);
        }

        private static bool IsCurrentRootMainUi(Microsoft.Maui.Controls.Window? window)
        {
            return window?.Page is NavigationPage nav &&
                   (nav.RootPage is MainPage || nav.RootPage is AdaptiveShellPage);
        }

        /// <summary>
        /// Swaps the app window root only when the Compact boundary is crossed
        /// and the main UI is the current root. Other crossings are no-ops.
        /// </summary>
        public static async Task ApplyBandChangeAsync(
            AdaptiveLayoutChangedEventArgs e,
            ShowedPage showedPage)
        {
            if (!e.IsCompactBoundaryCrossed)
                return;

            var window = Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0
                ? Microsoft.Maui.Controls.Application.Current.Windows[0]
                : null;
            if (window == null)
                return;

            // Only Single-Pane or Three-Pane roots are swapped.
            if (!IsCurrentRootMainUi(window))
            {
                _postponedChange = null;
                return;
            }

            // Modals, inline forms, side panels and account screens.
            var modalStack = window.Page?.Navigation?.ModalStack;
            bool isSidePanelOrOverlayOpen =
                window.Page is NavigationPage nav &&
                nav.RootPage is AdaptiveShellPage shell &&
                shell.IsSidePanelOrOverlayOpen;

            bool hasOverlay =
                (modalStack is { Count: > 0 }) ||
                InlineFormCoordinator.Current.IsOpen ||
                isSidePanelOrOverlayOpen ||
                AccountWindowService.IsOpen;

            // While an overlay is open, only the latest crossing is kept. RetryPostponedSwapAsync
            // must be called after the overlay closes.
            if (hasOverlay)
            {
                _postponedChange = e;
                return;
            }

            _postponedChange = null;

            // Waits for pending resizes to settle so the root is built for the final band, not an
            // intermediate one.
            await AdaptiveLayoutService.Current.WaitForIdleAsync();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Re-check root after awaiting idle.
                if (!IsCurrentRootMainUi(window))
                    return;

                // New NavigationPage and page instances — never reuse across roots.
                window!.Page = new NavigationPage(BuildRoot(showedPage, e.Current));
            });
        }

        /// <summary>
        /// Retries a postponed Compact swap after overlays close.
        /// </summary>
        public static Task RetryPostponedSwapAsync(ShowedPage showedPage)
        {
            if (_postponedChange == null)
                return Task.CompletedTask;

            var window = Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0
                ? Microsoft.Maui.Controls.Application.Current.Windows[0]
                : null;

            // A postponed change is discarded when the main UI is no longer the root.
            if (window == null || !IsCurrentRootMainUi(window))
            {
                _postponedChange = null;
                return Task.CompletedTask;
            }

            var pending = _postponedChange;
            // Re-running ApplyBandChangeAsync re-checks overlays, so the swap may be postponed
            // again.
            return pending != null
                ? ApplyBandChangeAsync(pending, showedPage)
                : Task.CompletedTask;
        }
    }
}
