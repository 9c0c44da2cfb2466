/*
 * Shows one credit card record in a pane. The CVC and PIN labels stay masked until the user taps
 * their eye buttons, and an inline edit form is built only when the record enters edit mode. Bind
 * sets the view model and refreshes the labels. EnsureEditForm creates the form on demand, and
 * UpdateFormMetrics sizes it after binding, on entering edit mode and on each size allocation.
 * EnterEditMode and ReturnToViewMode flip the view model's EditMode, re-mask both secrets and
 * raise EditModeChanged. Tapped labels copy text or the unmasked CVC or PIN through the secure
 * clipboard service, and removal asks for confirmation before deleting and raising CloseRequested.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using jalsaTix.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.Forms;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace jalsaTix.Views.Records;

public partial class CreditCardRecordView : ContentView, IRecordPaneContent, IPaneView
{
    private CreditCardDetailViewModel m_viewModel;
    /// <summary>
    /// True while the CVC label shows the plain value; both show flags are forced back to false
    /// whenever edit mode is entered or left.
    /// </summary>
    private bool m_bShowCVCOnLabel;
    private bool m_bShowPINOnLabel;
    private Page m_host;
    private CreditCardFormView m_editForm;

    public Page Host
    {
        get => m_host;
        // The edit form gets the same host page, so dialogs it opens use the page this view is on.
        set
        {
            m_host = value;
            if (m_editForm != null)
                m_editForm.Host = value;
        }
    }

    /// <summary>
    /// A null view model counts as not editing.
    /// </summary>
    public bool IsEditMode => m_viewModel?.EditMode == true;

    public IFormViewModel FormViewModel => m_viewModel;

    public event EventHandler EditModeChanged;
    public event EventHandler<bool> CloseRequested;

    public CreditCardRecordView()
    {
        InitializeComponent();
    }

    public void Bind(CreditCardDetailViewModel viewModel)
    {
        BindingContext = m_viewModel = viewModel;

        // Bind does not reset the show flags, so the labels of a newly bound record follow
        // whatever masking state the previous one left.
        LabelCVCValue.Text = m_viewModel.GetCVC(m_bShowCVCOnLabel);
        LabelPINValue.Text = m_viewModel.GetPIN(m_bShowPINOnLabel);

        // An existing edit form is rebound rather than rebuilt; a new one is made here only when
        // the record is already in edit mode.
        if (m_editForm != null)
        {
            m_editForm.Bind(viewModel);
        }
        else if (viewModel.EditMode)
        {
            EnsureEditForm();
        }

        UpdateFormMetrics();
    }

    private void EnsureEditForm()
    {
        // Repeated calls are no-ops once a form exists, and nothing is built before a view model
        // is bound.
        if (m_editForm != null || m_viewModel == null)
            return;

        m_editForm = new CreditCardFormView { Host = m_host };
        m_editForm.Bind(m_viewModel);
        EditFormHost.Content = m_editForm;
    }

    public void OnPaneAppearing()
    {
        m_viewModel?.InitData();
    }

    public void OnPaneDisappearing()
    {
        // A clipboard clear that a copy here scheduled still runs after the pane is left.
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        if (width <= 0)
            return;

        UpdateFormMetrics();
    }

    private void UpdateFormMetrics()
    {
        // Metrics depend on the laid-out width, so nothing is applied before layout or while no
        // edit form exists.
        if (Width <= 0 || m_editForm == null)
            return;

        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        // A compact layout treats the form as hosted in the record pane; wider layouts pass no
        // host kind.
        var host = layout.IsCompact
            ? jalsaTix.ItemDataLib.Forms.FormHostKind.RecordPane
            : jalsaTix.ItemDataLib.Forms.FormHostKind.None;
        bool isAndroid = DeviceInfo.Platform == DevicePlatform.Android;
        var metrics = jalsaTix.ItemDataLib.Forms.FormMetricsDecision.Resolve(
            jalsaTix.ItemDataLib.Forms.FormKind.EditRecord, host, layout.Panes,
            layout.IsCompact, isAndroid, Width);
        m_editForm.ApplyMetrics(metrics);
    }

    private void OnClickedShowCVC(object sender, EventArgs e)
    {
        if (m_viewModel == null)
            return;

        m_bShowCVCOnLabel = !m_bShowCVCOnLabel;
        LabelCVCValue.Text = m_viewModel.GetCVC(m_bShowCVCOnLabel);
        // The closed-eye icon is shown while the value is masked, which is the negation of the
        // show flag.
        SetImageButtonEye(ImageButtonEyeCVCView, !m_bShowCVCOnLabel);
    }

    private void OnClickedShowPIN(object sender, EventArgs e)
    {
        if (m_viewModel == null)
            return;

        m_bShowPINOnLabel = !m_bShowPINOnLabel;
        LabelPINValue.Text = m_viewModel.GetPIN(m_bShowPINOnLabel);
        SetImageButtonEye(ImageButtonEyePINView, !m_bShowPINOnLabel);
    }

    private void SetImageButtonEye(ImageButton button, bool isPassword)
    {
        // The theme is read on each call so the icon matches the current light or dark theme; a
        // null application falls back to the light icons.
        bool isDark = Application.Current != null
                    && Application.Current.RequestedTheme == AppTheme.Dark;
        string source;
        if (isPassword)
            source = isDark ? "eye_close_white.png" : "eye_close_black.png";
        else
            source = isDark ? "eye_white.png" : "eye_black.png";

        ImageSource imageSource = ImageSource.FromFile(source);
        button.Source = imageSource;
    }

    public void ToggleEdit()
    {
        if (m_viewModel == null || m_viewModel.EditMode)
            return;

        // Without a host that can present forms this does nothing; EditMode is not set here.
        if (Host is not IFormPresenter presenter)
            return;

        InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            jalsaTix.ItemDataLib.Forms.FormKind.EditRecord,
            jalsaTix.ItemDataLib.Forms.RecordType.CreditCard,
            null,
            m_viewModel.Item,
            FormOrigin.RecordEditButton,
            presenter,
            Host));
    }

    public void EnterEditMode()
    {
        if (m_viewModel == null || m_viewModel.EditMode)
            return;

        m_viewModel.EditMode = true;

        // The assignment inside the argument clears the flag and passes false, so both secrets are
        // masked on entering edit mode.
        LabelCVCValue.Text = m_viewModel.GetCVC(m_bShowCVCOnLabel = false);
        LabelPINValue.Text = m_viewModel.GetPIN(m_bShowPINOnLabel = false);
        EnsureEditForm();
        UpdateFormMetrics();

        EditModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReturnToViewMode()
    {
        if (m_viewModel == null || !m_viewModel.EditMode)
            return;

        // The edit form is kept, so a later EnterEditMode reuses it through EnsureEditForm.
        m_viewModel.EditMode = false;

        LabelCVCValue.Text = m_viewModel.GetCVC(m_bShowCVCOnLabel = false);
        LabelPINValue.Text = m_viewModel.GetPIN(m_bShowPINOnLabel = false);

        EditModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync()
    {
        // Without a host page no confirmation dialog can be shown, so nothing is removed.
        if (m_viewModel == null || Host == null)
            return;

        bool confirm = await FormDialogService.ConfirmAsync(
            Host,
            AppResource.ItemDeleteTitle,
            AppResource.ItemDeleteQ,
            AppResource.ItemDeleteOK,
            AppResource.ItemDeleteCancel);

        if (!confirm)
            return;

        await m_viewModel.RemoveItem();
        CloseRequested?.Invoke(this, false);
    }

    private async void OnItemLabelClicked(object sender, TappedEventArgs e)
    {
        Label labelToCopy = null;
        if (sender is Border border)
        {
            // A tapped border may wrap a label directly or a layout, in which case its first label
            // is copied.
            labelToCopy = border.Content switch
            {
                Label l => l,
                Layout layout => layout.Children.OfType<Label>().FirstOrDefault(),
                _ => null
            };
        }
        else if (sender is Label lbl)
        {
            labelToCopy = lbl;
        }

        if (labelToCopy == null || string.IsNullOrEmpty(labelToCopy.Text))
            return;

        await SecureClipboardService.CopySecretAsync(
            labelToCopy.Text,
            AppResource.ToastCopyClipboard,
            0);
    }

    private async void OnItemLabelCVCClicked(object sender, TappedEventArgs e)
    {
        // GetCVC(true) returns the unmasked value, so the copy holds the real CVC even while the
        // label is masked.
        string secret = m_viewModel.GetCVC(true);
        if (string.IsNullOrEmpty(secret))
            return;

        await SecureClipboardService.CopySecretAsync(
            secret,
            AppResource.ToastPasswordCopyClipboard,
            0);
    }

    private async void OnItemLabelPINClicked(object sender, TappedEventArgs e)
    {
        string secret = m_viewModel.GetPIN(true);
        if (string.IsNullOrEmpty(secret))
            return;

        await SecureClipboardService.CopySecretAsync(
            secret,
            AppResource.ToastPasswordCopyClipboard,
            0);
    }
}
