/*
 * Shows a credit card record through an embedded record control and acts as that control's
 * presenter for the shared inline form coordinator. When the page appears already in edit mode, it
 * asks the coordinator once to open an edit session. The coordinator then calls Present, which
 * passes over the control's form view model and switches the control into edit mode. Save, Cancel
 * and Back all go through the coordinator, and a cancelled or saved dismissal pops the page. The
 * toolbar is rebuilt from the control's edit state after every change.
 */
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using jalsaTix.Views.Records;
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.Views;

public partial class CardDetailPage : ContentPage, IFormPresenter
{
    private readonly CreditCardDetailViewModel _viewModel;
    /// <summary>
    /// Set on the first open request, so a later OnAppearing while still in edit mode does not ask
    /// the coordinator for another session.
    /// </summary>
    private bool _formSessionRequested;

    public CardDetailPage(CreditCardDetailViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = _viewModel = viewModel;
        RecordContent.Host = this;
        RecordContent.Bind(viewModel);
        // Keeps the toolbar in step when the control changes edit mode itself, not only through
        // the Edit button.
        RecordContent.EditModeChanged += (_, _) => ShowHideToolbarItems();
        RecordContent.CloseRequested += OnRecordContentCloseRequested;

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

            InlineFormCoordinator.Current.RequestOpenAsync(
                new FormOpenRequest(
                    Kind: FormKind.EditRecord,
                    RecordType: ItemDataLib.Forms.RecordType.CreditCard,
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
        // While a form is open, Back is consumed and the coordinator closes the session; Dismiss
        // then pops the page for a cancel.
        if (InlineFormCoordinator.Current.IsOpen)
        {
            InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.Back);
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

    #region IFormPresenter

    void IFormPresenter.Present(FormSession session)
    {
        session.ViewModel = RecordContent.FormViewModel;
        RecordContent.EnterEditMode();
        ShowHideToolbarItems();
    }

    void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
    {
        // Any other dismiss reason leaves the page on the navigation stack.
        if (reason == FormDismissReason.Cancelled ||
            reason == FormDismissReason.Saved)
            Navigation.PopAsync(animated: true);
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

    #endregion

    private void ShowHideToolbarItems()
    {
        // Clearing first keeps repeated calls from stacking items: edit mode shows only Save,
        // otherwise Edit followed by Remove.
        ClearToolbarItems();

        if (RecordContent.IsEditMode)
        {
            ToolbarItems.Insert(0, m_toolBarSaveItem);
        }
        else
        {
            ToolbarItems.Insert(0, m_toolBarEditItem);
            ToolbarItems.Insert(1, m_toolBarRemoveItem);
        }
    }

    private void ClearToolbarItems()
    {
        // Remove returns true while a copy is still present, so each loop strips every occurrence
        // of its item.
        while (ToolbarItems.Remove(m_toolBarEditItem))
        {
        }

        while (ToolbarItems.Remove(m_toolBarRemoveItem))
        {
        }

        while (ToolbarItems.Remove(m_toolBarSaveItem))
        {
        }
    }
}
