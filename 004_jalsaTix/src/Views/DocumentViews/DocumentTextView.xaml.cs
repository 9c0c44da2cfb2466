/*
 * Fills a document detail view's date labels from a DocumentDetailViewModel and copies tapped
 * label text to the clipboard. Whenever the binding context changes, UpdateDateLabels writes the
 * issue, expiration and birth dates as dd.MM.yyyy, shows "-" for DateTime.MinValue, and sets an
 * expiry warning label. The tap handler takes a label tapped directly or held in a Border, copies
 * its text and shows a short toast.
 */
using System.Linq;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using jalsaTix.Resources;
using jalsaTix.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace jalsaTix.Views.DocumentViews;

public partial class DocumentTextView : ContentView
{
	public DocumentTextView()
	{
		InitializeComponent();
	}

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        UpdateDateLabels();
    }

    public void UpdateDateLabels()
    {
        // Any other context, including null, leaves every label as it was.
        if (BindingContext is not DocumentDetailViewModel viewModel)
            return;

        if (viewModel.Item.IssueDate != DateTime.MinValue)
        {
            LabelIssueDateValue.Text = viewModel.Item.IssueDate.ToString("dd.MM.yyyy");
        }
        else
        {
            LabelIssueDateValue.Text = "-";
        }

        if (viewModel.Item.ExpirationDate != DateTime.MinValue)
        {
            LabelExpirationDateValue.Text = viewModel.Item.ExpirationDate.ToString("dd.MM.yyyy");
            if (viewModel.Item.IsExpired)
            {
                LabelExpiredWarning.IsVisible = true;
                LabelExpiredWarning.Text = $"⚠️ {AppResource.DocumentExpired}";
            }
            else
            {
                // TimeSpan.Days truncates toward zero, so 30.9 days left gives 30 and less than
                // one day left gives 0.
                var daysLeft = (viewModel.Item.ExpirationDate - DateTime.UtcNow).Days;
                // Only 1 to 30 whole days left shows the bare icon, so an item that is not yet
                // expired but has 0 days left hides the warning.
                if (daysLeft <= 30 && daysLeft > 0)
                {
                    LabelExpiredWarning.IsVisible = true;
                    LabelExpiredWarning.Text = "⚠️";
                }
                else
                {
                    LabelExpiredWarning.IsVisible = false;
                }
            }
        }
        else
        {
            LabelExpirationDateValue.Text = "-";
            LabelExpiredWarning.IsVisible = false;
        }

        if (viewModel.Item.BirthDate != DateTime.MinValue)
        {
            LabelBirthDateValue.Text = viewModel.Item.BirthDate.ToString("dd.MM.yyyy");
        }
        else
        {
            LabelBirthDateValue.Text = "-";
        }
    }

    private async void OnItemLabelClicked(object sender, TappedEventArgs e)
    {
        Label? label = null;

        if (sender is Border border && border.Content != null)
        {
            label = border.Content switch
            {
                Label directLabel => directLabel,
                Layout layout => layout.Children.OfType<Label>().FirstOrDefault(),
                _ => null
            };
        }
        else if (sender is Label directLabel)
        {
            label = directLabel;
        }

        // A missing or empty label copies nothing and shows no toast.
        if (label == null || string.IsNullOrEmpty(label.Text)) return;

        await Clipboard.SetTextAsync(label.Text);
        var toast = Toast.Make(AppResource.ToastCopyClipboard, ToastDuration.Short, 14);
        await toast.Show();
    }
}
