/*
 * Asks the user to confirm a new password that the evaluation flagged. The title, the message and
 * the popup severity depend on the warning kind and on whether the password is for export. A
 * TaskCompletionSource completed from the popup's Closed event turns the non-awaited ShowPopup
 * call into an awaitable result.
 */
using jalsaTix.ItemDataLib.Security;
using jalsaTix.Resources;
using jalsaTix.Views;

namespace jalsaTix.Services;

public static class NewPasswordWarningService
{
    public static async Task<bool> ConfirmAsync(PasswordEvaluation evaluation, NewPasswordContext context)
    {
        ArgumentNullException.ThrowIfNull(evaluation);

        if (evaluation.WarningKind == PasswordWarningKind.None)
            return true;

        string title;
        string message;
        ConfirmationPopup.ConfirmationType confirmationType;
        // Any warning kind other than None and Common is treated as weak.
        if (evaluation.WarningKind == PasswordWarningKind.Common)
        {
            title = AppResource.CommonPasswordWarningTitle;
            message = context == NewPasswordContext.ExportPassword
                ? AppResource.ExportCommonPasswordWarningMessage
                : AppResource.CommonPasswordWarningMessage;
            confirmationType = ConfirmationPopup.ConfirmationType.Error;
        }
        else
        {
            title = AppResource.WeakPasswordWarningTitle;
            message = context == NewPasswordContext.ExportPassword
                ? AppResource.ExportWeakPasswordWarningMessage
                : AppResource.WeakPasswordWarningMessage;
            confirmationType = ConfirmationPopup.ConfirmationType.Warning;
        }

        var popup = new ConfirmationPopup(
            title,
            message,
            confirmationType,
            AppResource.ContinueButton,
            AppResource.ChangeButton,
            false);

        var tcs = new TaskCompletionSource<bool?>();
        EventHandler? onClosed = null;
        // The handler unsubscribes itself on the first close, so the popup keeps no reference back
        // to this call.
        onClosed = (s, e) =>
        {
            tcs.TrySetResult(popup.ConfirmResult);
            popup.Closed -= onClosed;
        };
        popup.Closed += onClosed;

        global::CommunityToolkit.Maui.Extensions.PopupExtensions.ShowPopup(Application.Current!.Windows[0].Page!, popup);

        // ConfirmResult is nullable, and only an explicit true counts as continuing, so both false
        // and null return false.
        return await tcs.Task == true;
    }
}
