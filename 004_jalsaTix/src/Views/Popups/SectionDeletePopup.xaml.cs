/*
 * Shows a delete confirmation for a section and records which of four choices the user picked, for
 * the caller to read from Result after the popup closes. The constructor asks
 * SectionDeleteDecision which layout suits the record count: either a message with move and
 * delete-with-records buttons, or only a plain delete button. Each button handler sets Result
 * before awaiting CloseAsync.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using jalsaTix.Services.Forms;

namespace jalsaTix.Views.Popups;

/// <summary>
/// 栏目删除确认弹窗（一次性选择并关闭）。
/// </summary>
public partial class SectionDeletePopup : Popup
{
	/// <summary>
	/// Stays Cancel when the popup is dismissed by tapping outside, since no button handler runs
	/// then.
	/// </summary>
	public SectionDeleteChoice Result { get; private set; } = SectionDeleteChoice.Cancel;

	public SectionDeletePopup(string sectionName, int recordCount)
	{
		InitializeComponent();
		TitleLabel.Text = string.Format(AppResource.SectionDeleteDialogTitle, sectionName);
		CancelButton.Text = AppResource.Cancel;

		if (SectionDeleteDecision.ResolveDialog(recordCount) == SectionDeleteDialogKind.MoveOrDeleteChoice)
		{
			// The formatted count is built once and shared by the message text and the
			// delete-with-records button label.
			var count = SectionRecordCountFormatter.Format(recordCount);
			MessageLabel.Text = string.Format(AppResource.SectionDeleteDialogText, count);
			MessageLabel.IsVisible = true;
			MoveButton.Text = string.Format(AppResource.SectionDeleteMoveItems, AppResource.CategoryNameAll);
			MoveButton.IsVisible = true;
			DeleteWithRecordsButton.Text = string.Format(AppResource.SectionDeleteWithItems, count);
			DeleteWithRecordsButton.IsVisible = true;
			SimpleDeleteButton.IsVisible = false;

			// Focus only works on a loaded button, so if it is not loaded yet, focusing waits for
			// its Loaded event.
			if (MoveButton.IsLoaded)
			{
				MoveButton.Focus();
			}
			else
			{
				MoveButton.Loaded += OnMoveButtonLoadedFocus;
			}
		}
		else
		{
			MessageLabel.IsVisible = false;
			MoveButton.IsVisible = false;
			DeleteWithRecordsButton.IsVisible = false;
			SimpleDeleteButton.Text = AppResource.ItemDeleteOK;
			SimpleDeleteButton.IsVisible = true;
		}
	}

	private void OnMoveButtonLoadedFocus(object? sender, EventArgs e)
	{
		// Unsubscribes first so that focus is applied once, even if Loaded fires again.
		MoveButton.Loaded -= OnMoveButtonLoadedFocus;
		MoveButton.Focus();
	}

	private async void OnMoveClicked(object? sender, EventArgs e)
	{
		Result = SectionDeleteChoice.MoveRecordsToGeneral;
		await CloseAsync();
	}

	private async void OnDeleteWithRecordsClicked(object? sender, EventArgs e)
	{
		Result = SectionDeleteChoice.DeleteWithRecords;
		await CloseAsync();
	}

	private async void OnSimpleDeleteClicked(object? sender, EventArgs e)
	{
		Result = SectionDeleteChoice.DeleteEmpty;
		await CloseAsync();
	}

	private async void OnCancelClicked(object? sender, EventArgs e)
	{
		Result = SectionDeleteChoice.Cancel;
		await CloseAsync();
	}
}
