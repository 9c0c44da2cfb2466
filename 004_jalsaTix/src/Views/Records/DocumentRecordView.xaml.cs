/*
 * Shows a document record as a read-only display or an editable form, switched by the view model's
 * EditMode flag. Bind must run first: until a view model is set, the mode, appearing, edit and
 * remove operations return early. Entering or leaving edit mode refreshes the date pickers and
 * photos or the date labels, then raises EditModeChanged. ToggleEdit does not change the mode
 * itself; it asks the inline form coordinator to open an edit form. RemoveAsync asks for
 * confirmation before deleting the item and raising CloseRequested.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Converters;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Records;

public partial class DocumentRecordView : ContentView, IRecordPaneContent, IPaneView
{
    DocumentDetailViewModel m_viewModel;
    Page m_host;

    public Page Host { 
        get => m_host;
        // The same page is handed to EditView, so both views share one host.
        set { 
            m_host = value;
            EditView.Host = value;
        } 
    }

    /// <summary>
    /// Reports false before Bind has been called.
    /// </summary>
    public bool IsEditMode => m_viewModel?.EditMode ?? false;
    public IFormViewModel FormViewModel => m_viewModel;

    public event EventHandler EditModeChanged;
    public event EventHandler<bool> CloseRequested;

    public DocumentRecordView()
    {
        InitializeComponent();
        EditView.TextChanged += EntryText_TextChanged;
    }

    public void Bind(DocumentDetailViewModel viewModel) 
    { 
        // The one view model instance becomes the binding context of this view and of VisualView.
        BindingContext = m_viewModel = viewModel;
        VisualView.BindingContext = m_viewModel;
        EditView.Bind(viewModel);
    }

    // ===== IPaneView implementation =====

    /// <inheritdoc />
    public void OnPaneAppearing()
    {
        if (m_viewModel == null)
            return;

        // Only the controls for the current mode are refreshed when the pane appears.
        if (m_viewModel.EditMode)
        {
            EditView.UpdateDatePickers();
            EditView.LoadPhotosToImages();
        }
        else
        {
            TextView.UpdateDateLabels();
        }
    }

    /// <inheritdoc />
    public void OnPaneDisappearing() { }

    // ===== IRecordPaneContent operations =====

    public void ToggleEdit()
    {
        if (m_viewModel == null || m_viewModel.EditMode)
            return;
        // If the host page is not an IFormPresenter, no edit form is requested.
        if (Host is not IFormPresenter host)
            return;
        InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            Kind: FormKind.EditRecord,
            RecordType: RecordType.Document,
            Section: null,
            Record: m_viewModel.Item,
            Origin: FormOrigin.RecordEditButton,
            Presenter: host,
            Host: Host,
            Prefill: null,
            DocumentType: null));
    }

    public void EnterEditMode()
    {
        if (m_viewModel == null || m_viewModel.EditMode) return;
        m_viewModel.EditMode = true;
        EditView.UpdateDatePickers();
        EditView.LoadPhotosToImages();
        EditModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReturnToViewMode()
    {
        if (m_viewModel == null || !m_viewModel.EditMode) return;
        m_viewModel.EditMode = false;
        TextView.UpdateDateLabels();
        EditModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void FlushPendingInput() => EditView.SaveDatesToViewModel();

    public async Task RemoveAsync()
    {
        if (m_viewModel == null || Host == null)
            return;

        var confirmed = await FormDialogService.ConfirmAsync(
            Host,
            AppResource.ItemDeleteTitle,
            AppResource.DocumentDeleteConfirm,
            AppResource.ItemDeleteOK,
            AppResource.ItemDeleteCancel);
        // A cancelled dialog removes nothing and raises no event.
        if (!confirmed)
            return;

        await m_viewModel.RemoveItem();
        // Raised only after RemoveItem has finished.
        CloseRequested?.Invoke(this, false);
    }

    // ===== Event handlers =====

    void EntryText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change refreshes every bound property and marks the form's "text" field as
        // changed.
        m_viewModel?.RaiseAllProperties();
        m_viewModel?.Form.NotifyFieldChanged("text");
    }
}
