using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using jalsaTix.Views.Records;

namespace jalsaTix.Views;

/// <summary>
/// Host page for document record details.
/// </summary>
public partial class DocumentDetailPage : ContentPage, IFormPresenter
{
	private readonly DocumentDetailViewModel _viewModel;
	private bool _formSessionRequested;

	/// <summary>
	/// Initializes a document detail page bound to its view model.
	/// </summary>
	public DocumentDetailPage(DocumentDetailViewModel viewModel)
	{
		InitializeComponent();

		BindingContext = _viewModel = viewModel;
		RecordContent.Host = this;
		RecordContent.Bind(viewModel);
		RecordContent.EditModeChanged += (_, _) => ShowHideToolbarItems();
		RecordContent.CloseRequested += OnRecordContentCloseRequested;

		ClearToolbarItems();
		ShowHideToolbarItems();
	}

	/// <inheritdoc />
	protected override void OnAppearing()
	{
		base.OnAppearing();
		RecordContent.OnPaneAppearing();

		// Opens the edit form once per page lifetime when the record starts in edit mode.
		if (!_formSessionRequested && RecordContent.IsEditMode)
		{
			_formSessionRequested = true;
			InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
				FormKind.EditRecord,
				RecordType.Document,
				null,
				_viewModel.Item,
				FormOrigin.RecordRowEdit,
				this,
				this,
				null,
				null));
		}
	}

	/// <inheritdoc />
	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		RecordContent.OnPaneDisappearing();
	}

	/// <inheritdoc />
	protected override bool OnBackButtonPressed()
	{
		if (InlineFormCoordinator.Current.IsOpen)
		{
			_ = InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.Back);
			return true;
		}

		return base.OnBackButtonPressed();
	}

	private void Edit_Clicked(object sender, EventArgs e)
	{
		RecordContent.ToggleEdit();
	}

	private async void Save_Clicked(object sender, EventArgs e)
	{
		await InlineFormCoordinator.Current.RequestSaveAsync();
	}

	private async void Cancel_Clicked(object sender, EventArgs e)
	{
		await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CancelButton);
	}

	private async void Remove_Clicked(object sender, EventArgs e)
	{
		await RecordContent.RemoveAsync();
	}

	private async void OnRecordContentCloseRequested(object? sender, bool animate)
	{
		await Navigation.PopAsync(animate);
	}

	void IFormPresenter.Present(FormSession session)
	{
		session.ViewModel = RecordContent.FormViewModel;
		RecordContent.EnterEditMode();
		ShowHideToolbarItems();
	}

	void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
	{
		if (reason is FormDismissReason.Saved or FormDismissReason.Cancelled)
		{
			_ = Navigation.PopAsync(animated: true);
		}
	}

	void IFormPresenter.FlushPendingInput(FormSession session)
	{
		((IRecordPaneContent)RecordContent).FlushPendingInput();
	}

	void IFormPresenter.FocusFirstField(FormSession session)
	{
	}

	Task IFormPresenter.RevealAfterSaveAsync(FormSession session, FormSaveResult result)
	{
		return Task.CompletedTask;
	}

	void IFormPresenter.RestoreFocusToOrigin(FormSession session)
	{
	}

	private void ShowHideToolbarItems()
	{
		ClearToolbarItems();
		if (RecordContent.IsEditMode)
		{
			ToolbarItems.Insert(0, m_toolBarSaveItem);
			return;
		}

		ToolbarItems.Insert(0, m_toolBarEditItem);
		ToolbarItems.Insert(1, m_toolBarRemoveItem);
	}

	private void ClearToolbarItems()
	{
		while (ToolbarItems.Remove(m_toolBarEditItem!))
		{
		}
		while (ToolbarItems.Remove(m_toolBarRemoveItem!))
		{
		}
		while (ToolbarItems.Remove(m_toolBarSaveItem!))
		{
		}
	}
}
