/*
 * Runs the shell's TOTP section: a details side panel for one row at a time, side panel create and
 * edit forms reached through the shared IFormPresenter routing, the QR export overlay, and dropped
 * code images. m_totpOpenRow and m_totpDetailsView describe the details shown. Opening a form
 * clears them and keeps the row in m_totpPreviousRow, so a cancelled form can reopen it while the
 * row is still listed. m_totpEditReturnFocus carries the focus target through an edit. List
 * reloads rebind the details to the recreated row or close them when the row has gone.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.Services.TotpAddImport;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.Forms;
using jalsaTix.Views.ItemViews;
using jalsaTix.Views.Panes;
using jalsaTix.Views.Popups;
using jalsaTix.Views.Shell;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Devices;

namespace jalsaTix.Views;

// TOTP section behavior of the adaptive shell: details, file drop, Add / edit
// forms. Kept next to AdaptiveShellPage.xaml.cs by design - the page holds the
// XAML and the shared panes/coordinator wiring, this partial the TOTP flow.
public partial class AdaptiveShellPage
{
    // ==================== TOTP details ====================

    private TOTPPageViewModel? m_totpViewModel;
    /// <summary>
    /// The row whose details are shown; null when the panel shows no details.
    /// </summary>
    private TotpRowViewModel? m_totpOpenRow;
    /// <summary>
    /// The details view in the panel, which is released whenever it is replaced or closed.
    /// </summary>
    private CardsTotp.TotpDetailsView? m_totpDetailsView;
    /// <summary>
    /// The element that opened the details, which gets focus back when they close.
    /// </summary>
    private VisualElement? m_totpReturnFocusTo;

    private void InitializeTotpPanel()
    {
        TotpPane.RowSelectRequested += OnTotpRowSelectRequested;
        TotpPane.RowDetailsRequested += OnTotpRowDetailsRequested;
        TotpPane.DetailsSidePanelBackRequested += (_, _) => CloseTotpPanel();
        TotpPane.DetailsSidePanelCloseRequested += (_, _) => CloseTotpPanel();
        TotpPane.DetailsSidePanelMoreRequested += OnTotpPanelMoreRequested;
        TotpPane.DetailsSidePanelEditRequested += OnTotpPanelEditRequested;
        TotpPane.RowEditRequested += OnTotpRowEditRequested;

        // The handler is removed on Unloaded, not on OnDisappearing, so reloads are still followed
        // while another page covers the shell.
        m_totpViewModel = AdaptiveSessionState.Current.Totp;
        m_totpViewModel.ListReloaded += OnTotpListReloaded;
        Unloaded += OnShellUnloadedForTotp;
    }

    private void OnShellUnloadedForTotp(object? sender, EventArgs e)
    {
        // Runs once; the details view is released along with the list subscription.
        Unloaded -= OnShellUnloadedForTotp;
        if (m_totpViewModel is not null)
        {
            m_totpViewModel.ListReloaded -= OnTotpListReloaded;
            m_totpViewModel = null;
        }
        ReleaseTotpDetails();
    }

    private bool IsTotpPanelOpen => TotpPane.IsSidePanelVisible;

    private bool IsTotpSectionActive => AdaptiveSessionState.Current.SelectedSection == Services.Layout.ShellSection.Totp;

    private void OnTotpRowSelectRequested(object? sender, TotpRowActionEventArgs e)
        => ShowTotpDetails(e.Row, e.Source);

    private void OnTotpRowDetailsRequested(object? sender, TotpRowActionEventArgs e)
        => ShowTotpDetails(e.Row, e.Source);

    /// <summary>
    /// Showing the row that is already in the visible panel is a no-op. Otherwise the new view is
    /// bound and placed before the old one is released.
    /// </summary>
    private void ShowTotpDetails(TotpRowViewModel row, VisualElement? source)
    {
        if (m_totpOpenRow is not null && ReferenceEquals(m_totpOpenRow, row) && TotpPane.IsSidePanelVisible)
            return; // already detailing this row

        var newView = new CardsTotp.TotpDetailsView();
        newView.Bind(row);
        var oldView = m_totpDetailsView;
        m_totpDetailsView = newView;
        m_totpOpenRow = row;
        // Focus returns to the element that opened the details.
        m_totpReturnFocusTo = source;

        // Expose the open record to session state.
        var state = AdaptiveSessionState.Current;
        // Session state and list selection follow the open row's GUID.
        state.SelectedTotpGuid = row.Guid;
        state.IsTotpDetailsOpen = true;

        m_totpViewModel?.ApplySelection(row.Guid);
        TotpPane.ShowSidePanel(newView, row);

        oldView?.Release();
    }

    private void CloseTotpPanel(bool restoreFocus = true)
    {
        // With no open row there is nothing to close.
        if (m_totpOpenRow is null)
            return;

        var returnFocus = m_totpReturnFocusTo;
        m_totpOpenRow = null;
        m_totpReturnFocusTo = null;

        var state = AdaptiveSessionState.Current;
        state.SelectedTotpGuid = null;
        state.IsTotpDetailsOpen = false;
        // Clearing the list selection keeps the list from highlighting a row whose details are
        // closed.
        m_totpViewModel?.ApplySelection(null);

        TotpPane.HideSidePanel();
        ReleaseTotpDetails();

        // Focus is restored through the pane.
        if (restoreFocus)
            TotpPane.RestoreFocus(returnFocus);
    }

    private void ReleaseTotpDetails()
    {
        m_totpDetailsView?.Release();
        m_totpDetailsView = null;
    }

    /// <summary>
    /// A reload has three outcomes. A row that has gone closes the panel without moving focus. The
    /// same instance leaves everything as it is. A new instance with the same GUID gets a new
    /// details view.
    /// </summary>
    private void OnTotpListReloaded(object? sender, EventArgs e)
    {
        var open = m_totpOpenRow;
        if (open is null || m_totpViewModel is null)
            return;

        var updated = m_totpViewModel.AllItems.FirstOrDefault(row => row.Guid == open.Guid);
        if (updated is null)
        {
            CloseTotpPanel(restoreFocus: false);
            return;
        }
        if (ReferenceEquals(updated, open))
            return;

        // The row object was recreated (e.g. after an external edit): rebind
        // the details view to the fresh snapshot instead of serving old data.
        var oldView = m_totpDetailsView;
        var newView = new CardsTotp.TotpDetailsView();
        newView.Bind(updated);
        m_totpDetailsView = newView;
        m_totpOpenRow = updated;
        m_totpViewModel.ApplySelection(updated.Guid);
        TotpPane.ShowSidePanel(newView, updated);
        oldView?.Release();
    }

    private async void OnTotpPanelMoreRequested(object? sender, EventArgs e)
    {
        var row = m_totpOpenRow;
        if (row is null)
            return;

        // The menu offers its panel actions according to whether the row's key is valid. An action
        // other than ExportQr or Delete does nothing.
        var action = await ActionMenuPresenter.ShowAsync(
            TotpPane.SidePanelMoreAnchor,
            TotpMenuActions.ForPanel(row.IsKeyValid));

        if (action == ItemDataLib.Layout.ItemAction.ExportQr)
            await TotpExportService.ExportAsync(this, row, TotpPane.SidePanelMoreAnchor);
        else if (action == ItemDataLib.Layout.ItemAction.Delete)
            await TotpPane.DeleteRowFromPanelAsync(row);
    }

    bool ITotpQrExportHost.ShowTotpQrExport(TotpQrExportView view, VisualElement? returnFocusTo)
    {
        // Like the account and cashier windows, the QR export does not open over another overlay.
        if (Overlay.IsOpen)
            return false;

        ShowOverlay(view, OverlayKind.TotpQr, returnFocusTo);
        // Focus is dispatched to run after this call returns, once the overlay is showing the
        // view.
        Dispatcher.Dispatch(() => view.FocusTarget.Focus());
        return true;
    }

    void ITotpQrExportHost.CloseTotpQrExport()
    {
        if (Overlay.Kind == OverlayKind.TotpQr)
            CloseOverlay();
    }

    // ==================== TOTP create/edit forms ====================

    private InlineRecordFormCard? m_totpFormCard;
    /// <summary>
    /// Token of the session whose form m_totpFormCard shows; IsShownInTotpForm matches against it.
    /// </summary>
    private Guid m_totpFormToken;
    // Details panel content before an edit replaced it (restored on cancel).
    private TotpRowViewModel? m_totpPreviousRow;
    /// <summary>
    /// The focus target after an edit ends. It is set by OpenTotpEditAsync or taken from the
    /// details when the edit starts, and cleared after a save, cancel or destroy.
    /// </summary>
    private VisualElement? m_totpEditReturnFocus;

    private void InitializeTotpForm()
    {
        TotpPane.SidePanelModeChanged += OnSidePanelModeChangedForTotpForm;
        TotpPane.CodeImageDropped += OnTotpCodeImageDropped;
        TotpPane.CodeImageDropRejected += OnTotpCodeImageDropRejected;
    }

    private static bool IsTotpFormSession(FormSession session)
        => session.RecordType == RecordType.Totp
           && (session.Kind == FormKind.NewRecord || session.Kind == FormKind.EditRecord)
           && session.Placement.Host == FormHostKind.SidePanel;

    private bool IsShownInTotpForm(FormSession session)
        => m_totpFormCard is not null && session.Token == m_totpFormToken;

    /// <summary>
    /// Only a fresh session creates the view model, records the row to restore and resets the
    /// selection. An edit works on a clone of the item. A session shown again reuses its draft and
    /// restores its focused field.
    /// </summary>
    private void PresentTotpForm(FormSession session)
    {
        bool fresh = false;
        if (session.ViewModel is null)
        {
            fresh = true;
            if (session.Kind == FormKind.EditRecord)
            {
                if (session.Record is not TOTPItem source)
                    return;
                session.ViewModel = NewRecordViewModelFactory.CreateTotpEdit(
                    (TOTPItem)source.Clone(), m_totpViewModel?.AllItems);
                // The previous row is looked up by GUID in the list, or falls back to the row open
                // in the details.
                m_totpPreviousRow = m_totpViewModel?.AllItems.FirstOrDefault(r => r.Guid == source.GUID)
                    ?? m_totpOpenRow;
                // The ??= keeps a target already set by OpenTotpEditAsync.
                m_totpEditReturnFocus ??= m_totpReturnFocusTo;
            }
            else
            {
                session.ViewModel = NewRecordViewModelFactory.CreateTotp(m_totpViewModel?.AllItems);
                m_totpPreviousRow = m_totpOpenRow;
            }
            // The reset clears m_totpOpenRow, so it has to follow the lines that read it above.
            ResetTotpSelectionForForm();
        }

        var form = (TotpFormViewModel)session.ViewModel!;
        var card = new InlineRecordFormCard { Host = this };
        card.Bind(RecordType.Totp, form);
        card.SizeChanged += OnTotpFormSizeChanged;

        m_totpFormCard = card;
        m_totpFormToken = session.Token;

        TotpPane.ShowSidePanelForm(card);
        // The add button shows as active only for a new-record form.
        TotpPane.SetAddActive(session.Kind == FormKind.NewRecord);
        ApplyTotpFormPresentation(card);
        ApplyTotpFormMetrics(card, session);
        ApplyLayout();

        if (!fresh)
            card.FocusField(session.LastFocusedFieldKey);
    }

    private void ResetTotpSelectionForForm()
    {
        m_totpOpenRow = null;
        m_totpReturnFocusTo = null;
        var state = AdaptiveSessionState.Current;
        state.SelectedTotpGuid = null;
        state.IsTotpDetailsOpen = false;
        m_totpViewModel?.ApplySelection(null);
        ReleaseTotpDetails();
    }

    private void ApplyTotpFormPresentation(InlineRecordFormCard card)
    {
        // Persistent side panels get the inset card; overlays keep the surface card.
        card.SetPresentation(TotpPane.CurrentSidePanelMode == ItemDataLib.Layout.SidePanelMode.Docked
            ? FormCardPresentation.SidePanelDocked
            : FormCardPresentation.SidePanelOverlay);
    }

    private void ApplyTotpFormMetrics(InlineRecordFormCard card, FormSession session)
    {
        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        var android = DeviceInfo.Platform == DevicePlatform.Android;
        // An unmeasured card resolves for 420 until SizeChanged reports its width.
        var reported = card.Width > 0 ? card.Width : 420;
        var metrics = FormMetricsDecision.Resolve(session.Kind, FormHostKind.SidePanel, m_currentPanes,
            layout.IsCompact, android, reported);
        card.ApplyMetrics(metrics);
    }

    private void OnTotpFormSizeChanged(object? sender, EventArgs e)
    {
        // Replaced cards are ignored, and metrics update only for an active TOTP session.
        if (sender is not InlineRecordFormCard card || card != m_totpFormCard)
            return;
        var session = InlineFormCoordinator.Current.Active;
        if (session?.RecordType == RecordType.Totp)
        {
            ApplyTotpFormMetrics(card, session);
        }
    }

    private void OnSidePanelModeChangedForTotpForm(object? sender, EventArgs e)
    {
        var card = m_totpFormCard;
        if (card is not null)
            ApplyTotpFormPresentation(card);
    }

    private void DismissTotpForm(FormSession session, FormDismissReason reason)
    {
        var card = m_totpFormCard;
        if (card is not null)
        {
            card.SizeChanged -= OnTotpFormSizeChanged;
            if (reason == FormDismissReason.Moved)
                session.LastFocusedFieldKey = card.GetFocusedFieldKey();
        }

        // Moved keeps the draft alive for the other placement to rebind.
        if (reason != FormDismissReason.Moved && session.ViewModel is IDisposable disposable)
            disposable.Dispose();

        m_totpFormCard = null;
        m_totpFormToken = default;
        TotpPane.SetAddActive(false);

        switch (reason)
        {
            case FormDismissReason.Saved:
                m_totpPreviousRow = null;
                break;

            // Destroyed forgets both the previous row and the focus target and hides the panel.
            case FormDismissReason.Destroyed:
                m_totpPreviousRow = null;
                m_totpEditReturnFocus = null;
                TotpPane.HideSidePanel();
                break;

            case FormDismissReason.Cancelled:
                RestorePanelAfterTotpFormCancelled(session);
                break;

            case FormDismissReason.Moved:
                // Placement handoff.
                break;
        }

        ApplyLayout();
    }

    private void RestorePanelAfterTotpFormCancelled(FormSession session)
    {
        // Both stored values are taken and cleared first, so no later form sees them.
        var previous = m_totpPreviousRow;
        m_totpPreviousRow = null;
        var returnFocus = m_totpEditReturnFocus;
        m_totpEditReturnFocus = null;

        // The previous row counts only if its GUID is still listed; the returned instance is the
        // current one from the list.
        var detailsStillValid = previous is not null
            ? m_totpViewModel?.AllItems.FirstOrDefault(r => r.Guid == previous.Guid)
            : null;

        if (session.Kind == FormKind.EditRecord)
        {
            // An edit reopens the details unless it exited with CloseRecordCard or the row has
            // gone. Focus then falls back to the add button when no target was recorded.
            if (session.EditExitKind != EditRecordExit.CloseRecordCard && detailsStillValid is not null)
                ShowTotpDetails(detailsStillValid, returnFocus ?? TotpPane.AddButtonAnchor);
            else
                TotpPane.HideSidePanel();
            return;
        }

        // New-record cancel: these triggers reopen the earlier row while it is
        // still listed; any other cancel returns to the list.
        if (session.CloseTrigger is FormTrigger.SelectOtherRecord or FormTrigger.CloseButton
                or FormTrigger.Back or FormTrigger.RailSwitch
            && detailsStillValid is not null)
        {
            ShowTotpDetails(detailsStillValid, TotpPane.AddButtonAnchor);
            return;
        }
        TotpPane.HideSidePanel();
    }

    /// <summary>
    /// Reloads the list and opens the saved row's details. If the row exists but the search filters
    /// it out of TotpItems, the search is cleared and the list reloaded first. The finally block
    /// hides the panel when nothing was shown and neither a form nor details occupy it.
    /// </summary>
    private async Task RevealTotpSavedAsync(FormSession session, FormSaveResult result)
    {
        bool shown = false;
        try
        {
            if (result.SavedGuid is not { } guid || m_totpViewModel is not { } viewModel)
                return;

            // Reveal the saved row; clear the search when it filters the row out.
            await viewModel.LoadItemsAsync();
            var row = viewModel.AllItems.FirstOrDefault(r => r.Guid == guid);
            if (row is null)
                return;
            if (!viewModel.TotpItems.Contains(row))
            {
                TotpPane.ClearSearchQuery();
                await viewModel.LoadItemsAsync();
                row = viewModel.AllItems.FirstOrDefault(r => r.Guid == guid);
                if (row is null)
                    return;
            }

            // Open the saved row's details.
            var toReturnFocus = session.Kind == FormKind.EditRecord
                ? m_totpEditReturnFocus ?? TotpPane.AddButtonAnchor
                : TotpPane.AddButtonAnchor;
            // Details are shown first, then the stored focus target is cleared and the list
            // scrolls to the row.
            ShowTotpDetails(row, toReturnFocus);
            m_totpEditReturnFocus = null;
            TotpPane.ScrollToRow(row);
            shown = true;
        }
        finally
        {
            if (!shown && m_totpFormCard is null && m_totpOpenRow is null)
                TotpPane.HideSidePanel();
        }
    }

    /// <summary>
    /// Switches the rail to the TOTP section through the same path as a rail tap.
    /// </summary>
    internal void ShowTotpSection() => OnSectionRequested(this, Services.Layout.ShellSection.Totp);

    private void RestoreFocusAfterTotpForm(FormSession session)
    {
        if (session.Kind == FormKind.NewRecord)
        {
            // Only new forms opened from the add button or an image drop send focus back to the
            // add button.
            if (session.Origin == FormOrigin.TotpAddButton || session.Origin == FormOrigin.TotpDropImage)
                TotpPane.FocusAddButton();
            return;
        }

        // An edit cancelled out (Delete) must not retarget its stale guid.
        if (session.EditExitKind != EditRecordExit.CloseRecordCard && session.RecordGuid is { } guid)
        {
            // An edit opened from the details panel returns to its Edit button.
            if (session.Origin == FormOrigin.SidePanelEditButton)
                TotpPane.FocusSidePanelEdit();
            else
                TotpPane.FocusRow(guid);
        }
    }

    /// <summary>
    /// The focus target is stored before the open request, so PresentTotpForm, which keeps an
    /// existing value, picks it up.
    /// </summary>
    private async Task OpenTotpEditAsync(TotpRowViewModel row, FormOrigin origin, VisualElement? returnFocusTo)
    {
        m_totpEditReturnFocus = returnFocusTo;
        var opened = await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.EditRecord, RecordType.Totp, null, row.Item, origin, this, this));
        // A declined/failed open must not orphan the return focus for a later form.
        if (!opened)
        {
            // Cleared unless a TOTP edit is still active, so an earlier open edit keeps its
            // target.
            var active = InlineFormCoordinator.Current.Active;
            if (active is null || active.RecordType != RecordType.Totp || active.Kind != FormKind.EditRecord)
                m_totpEditReturnFocus = null;
        }
    }

    private async void OnTotpPanelEditRequested(object? sender, EventArgs e)
    {
        // Ignored when no details row is open.
        if (m_totpOpenRow is { } row)
            await OpenTotpEditAsync(row, FormOrigin.SidePanelEditButton, m_totpReturnFocusTo);
    }

    private async void OnTotpRowEditRequested(object? sender, TotpRowActionEventArgs e)
        => await OpenTotpEditAsync(e.Row, FormOrigin.RecordMenuEdit, e.Source);

    private async void OnAddTotpRequested(object? sender, EventArgs e)
        => await TotpAddImportService.AddTotpAsync(this);

    // Dropped code image: opens a new TOTP form when none is open, then hands
    // the image to it; the image buffer is always cleared.
    private async void OnTotpCodeImageDropped(object? sender, CodeImageDropEventArgs e)
    {
        // The finally block zeroes the image buffer on every path, including the feature gate, a
        // failed open and an exception.
        try
        {
            // Without the TOTP feature the subscription popup opens instead.
            if (!Features.IsAvailableTOTP())
            {
                ShowSubscriptionPopup();
                return;
            }

            var coordinator = InlineFormCoordinator.Current;
            // A new form opens only when no TOTP new-record form is active already.
            bool hasTotpForm = coordinator.Active is { RecordType: RecordType.Totp, Kind: FormKind.NewRecord };
            if (!hasTotpForm)
                await TotpAddImportService.OpenNewFormAsync(this, FormOrigin.TotpDropImage);

            var card = m_totpFormCard;
            // The image goes to the form only if the card exists and the active session is still a
            // TOTP new record after the open.
            if (card is not null
                && coordinator.Active is { RecordType: RecordType.Totp, Kind: FormKind.NewRecord })
                await card.TotpFormPart.ApplyDroppedCodeImageAsync(e.Image);
        }
        finally
        {
            Array.Clear(e.Image);
        }
    }

    private async void OnTotpCodeImageDropRejected(object? sender, string message)
    {
        // An empty message is ignored.
        if (string.IsNullOrEmpty(message))
            return;

        var card = m_totpFormCard;
        if (card is not null)
        {
            // An open TOTP form owns the feedback.
            card.TotpFormPart.ShowDropRejected(message);
            return;
        }

        // With no form open, a dialog shows the rejection.
        await FormDialogService.ShowMessageAsync(this, AppResource.ImportErrorTitle, message);
    }
}
