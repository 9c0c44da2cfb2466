using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views;

/// <summary>
/// Styled confirmation popup - replaces the default DisplayAlert dialog.
/// Returns true if the user confirmed, false if they canceled.
/// </summary>
public partial class ConfirmationPopup : Popup
{
    /// <summary>
    /// Stays false when the popup is dismissed by tapping outside it, since neither button handler
    /// runs, so callers read that as a cancel.
    /// </summary>
    public bool ConfirmResult { get; private set; } = false;

    public enum ConfirmationType
    {
        Question,
        Warning,
        Error
    }

    /// <summary>
    /// Creates a new confirmation popup.
    /// </summary>
    /// <param name="title">Dialog title</param>
    /// <param name="message">Question message</param>
    /// <param name="type">Icon type</param>
    /// <param name="confirmText">Text on the confirm button (default: "Delete")</param>
    /// <param name="cancelText">Text on the cancel button (default: "Cancel")</param>
    /// <param name="focusCancelByDefault">When true, the cancel button
    /// is focused when the popup opens. Useful for destructive actions so the
    /// user can't accidentally hit Enter on the danger-styled confirm button.</param>
    public ConfirmationPopup(string title, string message, ConfirmationType type = ConfirmationType.Question,
        string confirmText = "Delete", string cancelText = "Cancel", bool focusCancelByDefault = false)
    {
        // Must run first; the named labels and buttons are only assigned here, so touching them
        // earlier would throw.
        InitializeComponent();

        TitleLabel.Text = title;
        MessageLabel.Text = message;
        CancelButton.Text = cancelText;
        ConfirmButton.Text = confirmText;

        if (focusCancelByDefault)
        {
            // Focus after the popup is loaded; otherwise the focus request is
            // silently ignored on some platforms.
            if (CancelButton.IsLoaded)
                CancelButton.Focus();
            else
                CancelButton.Loaded += OnCancelButtonLoadedFocus;
        }

        // Set icon and colors based on type
        switch (type)
        {
            case ConfirmationType.Warning:
                IconLabel.Text = "⚠";
                TitleLabel.TextColor = Color.FromArgb("#FF9800");
                ConfirmButton.BackgroundColor = Color.FromArgb("#FF9800");
                break;
            case ConfirmationType.Error:
                IconLabel.Text = "✕";
                TitleLabel.TextColor = Colors.Red;
                ConfirmButton.BackgroundColor = Color.FromArgb("#F44336");
                break;
            // The Question case shares the Error red on the confirm button because the default
            // confirm text is "Delete".
            default: // Question (and unknown / future enum values)
                IconLabel.Text = "❓";
                TitleLabel.TextColor = Color.FromArgb("#2196F3");
                ConfirmButton.BackgroundColor = Color.FromArgb("#F44336"); // Red for delete
                break;
        }
    }
    
    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        ConfirmResult = false;
        await CloseAsync();
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        // Set before closing so the result is already in place when the close completes and the
        // caller reads it.
        ConfirmResult = true;
        await CloseAsync();
    }

    private void OnCancelButtonLoadedFocus(object? sender, EventArgs e)
    {
        // Unsubscribe first so the focus request runs only on the first Loaded event, not again if
        // the button is reloaded.
        CancelButton.Loaded -= OnCancelButtonLoadedFocus;
        CancelButton.Focus();
    }
}
