using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Views;
using jalsaTix.Views.Popups;

namespace jalsaTix.Services.Forms;

/// <summary>
/// Window-modal dialog service for forms — dirty-discard, section-delete,
/// confirmation and message dialogs. Only one service-owned dialog is shown at a time.
/// </summary>
public static class FormDialogService
{
    /// <summary>
    /// volatile gives cross-thread visibility only; the check-then-set below is not atomic and
    /// assumes callers run on the UI thread.
    /// </summary>
    private static volatile bool s_isDialogOpen;

    /// <summary>
    /// True while a service-owned dialog (discard / delete / confirm / message
    /// / busy indicator) is on screen.
    /// </summary>
    public static bool IsDialogOpen => s_isDialogOpen;

    /// <summary>
    /// Подтверждение отказа от несохранённых изменений.
    /// </summary>
    /// <param name="host">Page host the dialog is attached to.</param>
    /// <returns>Discard or KeepEditing; dismissing is NOT a third outcome —
    /// callers keep the form open and unchanged on KeepEditing / dismissal.</returns>
    public static async Task<DiscardChoice> AskDiscardChangesAsync(Page host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // Another dialog is already open.
        if (s_isDialogOpen)
        {
            // A busy guard returns the safe outcome: the form stays open and unchanged.
            return DiscardChoice.KeepEditing;
        }

        s_isDialogOpen = true;
        try
        {
            var popup = new ConfirmationPopup(
                AppResource.UnsavedChangesTitle,
                AppResource.UnsavedChangesText,
                ConfirmationPopup.ConfirmationType.Warning,
                AppResource.UnsavedChangesDiscard,
                AppResource.UnsavedChangesKeepEditing,
                focusCancelByDefault: true);

            await host.ShowPopupAsync(popup);
            return popup.ConfirmResult ? DiscardChoice.Discard : DiscardChoice.KeepEditing;
        }
        finally
        {
            s_isDialogOpen = false;
        }
    }

    /// <summary>
    /// Section-delete choice dialog. The service owns only the dialog; persistence
    /// stays with the caller — no delete is triggered here.
    /// </summary>
    public static async Task<SectionDeleteChoice> AskSectionDeleteAsync(Page host, string sectionName, int recordCount)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (s_isDialogOpen)
        {
            // While another dialog is open, the answer is Cancel, so nothing is deleted.
            return SectionDeleteChoice.Cancel;
        }

        s_isDialogOpen = true;
        try
        {
            var popup = new SectionDeletePopup(sectionName, recordCount);
            await host.ShowPopupAsync(popup);
            return popup.Result;
        }
        finally
        {
            s_isDialogOpen = false;
        }
    }

    /// <summary>
    /// Generic yes/no confirmation for non-form flows.
    /// Reuses the existing <see cref="ConfirmationPopup"/>.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Page host, string title, string message, string confirmText, string cancelText)
    {
        ArgumentNullException.ThrowIfNull(host);

        // Another dialog is already open.
        if (s_isDialogOpen)
        {
            // While another dialog is open, the answer is "no", so nothing is confirmed.
            return false;
        }

        s_isDialogOpen = true;
        try
        {
            var popup = new ConfirmationPopup(
                title,
                message,
                ConfirmationPopup.ConfirmationType.Question,
                confirmText,
                cancelText,
                focusCancelByDefault: false);

            await host.ShowPopupAsync(popup);
            return popup.ConfirmResult;
        }
        finally
        {
            s_isDialogOpen = false;
        }
    }

    /// <summary>
    /// Shows an arbitrary popup under the shared exclusivity flag. Returns false
    /// without showing it when another service-owned dialog is already open.
    /// </summary>
    public static async Task<bool> ShowExclusivePopupAsync(Page host, CommunityToolkit.Maui.Views.Popup popup)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(popup);

        if (s_isDialogOpen)
        {
            return false;
        }

        s_isDialogOpen = true;
        try
        {
            await host.ShowPopupAsync(popup);
            return true;
        }
        finally
        {
            s_isDialogOpen = false;
        }
    }

    /// <summary>
    /// Busy-indicator wrapper over an async operation: if the operation has not
    /// finished within 500 ms, a BusyIndicatorPopup is shown until it completes.
    /// Returns the operation's own result.
    /// </summary>
    public static async Task<T> RunWithBusyIndicatorAsync<T>(Page host, Task<T> operation)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(operation);

        // Gives the operation 500 ms; if it finishes within the delay, no spinner ever flashes.
        var winner = await Task.WhenAny(operation, Task.Delay(500));
        // If another dialog holds the flag, the operation is just awaited with no spinner, so the
        // busy popup never stacks on it.
        if (ReferenceEquals(winner, operation) || s_isDialogOpen)
        {
            // Fast path — operation already settled, or another
            // popup is mid-flight. Skip the spinner.
            return await operation;
        }

        s_isDialogOpen = true;
        try
        {
            var popup = new BusyIndicatorPopup();
            // Shown without awaiting, since the spinner must stay up while the operation is
            // awaited below.
            host.ShowPopup(popup);

            // If the operation throws, the popup is still closed, and the outer finally block
            // releases the flag.
            try
            {
                return await operation;
            }
            finally
            {
                await popup.CloseAsync();
            }
        }
        finally
        {
            s_isDialogOpen = false;
        }
    }

    /// <summary>
    /// Message alert with a single OK acknowledgement.
    /// </summary>
    public static async Task ShowMessageAsync(Page host, string title, string message)
    {
        ArgumentNullException.ThrowIfNull(host);

        // A popup and an alert on the same host conflict; skip while another dialog is open.
        if (s_isDialogOpen)
        {
            return;
        }

        s_isDialogOpen = true;
        try
        {
            await host.DisplayAlertAsync(title, message, AppResource.OK);
        }
        finally
        {
            s_isDialogOpen = false;
        }
    }
}
