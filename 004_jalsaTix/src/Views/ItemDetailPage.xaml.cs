/*
 * Shows one password record in a page and links its embedded record pane to the toolbar and to the
 * shared inline form coordinator. The constructor binds the pane to the view model and rebuilds
 * the toolbar each time edit mode changes. On the first appearance in edit mode, the page asks the
 * coordinator to open an edit session, with this page as both presenter and host. The coordinator
 * then calls back through IFormPresenter to enter edit mode, flush input and pop the page. Save
 * and Cancel always go through the coordinator, and Back does too while a form is open.
 */
using jalsaTix.Services.Forms;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ViewModels;
using jalsaTix.Views.Records;

namespace jalsaTix.Views;

public partial class ItemDetailPage : ContentPage, IFormPresenter
{
    private readonly ItemDetailViewModel _viewModel;
    /// <summary>
    /// Set once, so later OnAppearing calls (such as returning from another page) never request a
    /// second edit session.
    /// </summary>
    private bool _formSessionRequested;

    public ItemDetailPage(ItemDetailViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        RecordContent.Host = this;
        RecordContent.Bind(viewModel);
        RecordContent.EditModeChanged += (s, e) =>
        {
            ShowHideToolbarItems();
        };
        RecordContent.CloseRequested += OnRecordContentCloseRequested;
        // Removes any copies of the three items already present before ShowHideToolbarItems
        // inserts the ones for the current mode.
        ClearToolbarItems();
        ShowHideToolbarItems();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RecordContent.OnPaneAppearing();

        if (!_formSessionRequested && RecordContent.IsEditMode)
        {
            _formSessionRequested = true;
            _ = InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
                FormKind.EditRecord,
                RecordType.Password,
                Section: null,
                Record: _viewModel.Item,
                Origin: FormOrigin.RecordRowEdit,
                Presenter: this,
                Host: this));
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        RecordContent.OnPaneDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        if (InlineFormCoordinator.Current.IsOpen)
        {
            _ = InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.Back);
            // Returning true consumes the back press, so the page stays while the coordinator
            // closes the form and Dismiss decides whether to pop it.
            return true;
        }

        return base.OnBackButtonPressed();
    }

    void Edit_Clicked(object sender, EventArgs e)
    {
        RecordContent.ToggleEdit();
    }

    async void Save_Clicked(object sender, EventArgs e)
    {
        await InlineFormCoordinator.Current.RequestSaveAsync();
    }

    async void Cancel_Clicked(object sender, EventArgs e)
    {
        await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CloseButton);
    }

    async void Remove_Clicked(object sender, EventArgs e)
    {
        await RecordContent.RemoveAsync();
    }

    private async void OnRecordContentCloseRequested(object sender, bool animate)
    {
        await Navigation.PopAsync(animate);
    }

    void IFormPresenter.Present(FormSession session)
    {
        // Hands the pane's form view model to the session before the pane switches into edit mode.
        session.ViewModel = RecordContent.FormViewModel;
        RecordContent.EnterEditMode();
        ShowHideToolbarItems();
    }

    void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
    {
        // Only a save or a cancel pops the page; any other dismiss reason leaves it shown.
        if (reason != FormDismissReason.Saved && reason != FormDismissReason.Cancelled)
        {
            return;
        }

        _ = Navigation.PopAsync(true);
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
            // Edit mode shows only Save at the front; view mode shows Edit then Remove.
            ToolbarItems.Insert(0, m_toolBarSaveItem);
        }
        else
        {
            ToolbarItems.Insert(0, m_toolBarEditItem);
            ToolbarItems.Insert(1, m_toolBarRemoveItem);
        }
    }

    /// <summary>
    /// Remove returns false once the item is absent, so each loop deletes every copy of that item.
    /// </summary>
    private void ClearToolbarItems()
    {
        while (ToolbarItems.Remove(m_toolBarEditItem));
        while (ToolbarItems.Remove(m_toolBarRemoveItem));
        while (ToolbarItems.Remove(m_toolBarSaveItem));
    }
}
