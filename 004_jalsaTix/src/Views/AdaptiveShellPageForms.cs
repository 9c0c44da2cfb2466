/*
 * Implements the shell's IFormPresenter. The form coordinator hands FormSessions to Present,
 * Dismiss, FlushPendingInput, FocusFirstField, RevealAfterSaveAsync and RestoreFocusToOrigin. Each
 * method routes the session by kind and placement to a host: the discount-card or TOTP side panel
 * form, the inline new-record card, the record pane in edit mode, or the section form. The present
 * methods build a fresh view around the session's view model. For new records and sections they
 * create the view model only when the session has none, so a form moved to another placement keeps
 * its draft. The dismiss methods unhook handlers, save the focused field on Moved, and restore the
 * earlier view on Cancelled. After a save, the reveal methods reload the lists and open or
 * highlight the saved entry.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.Forms;
using jalsaTix.Views.Records;
using jalsaTix.Views.ItemViews;
using jalsaTix.Views.Panes;
using jalsaTix.Views.Shell;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using System.ComponentModel;

namespace jalsaTix.Views;

// Inline edit-record card and new-record form host of the adaptive shell:
// presentation, metrics, round trip, reveal. Mirrors AdaptiveShellPageTotp.cs;
// the Totp and card-form host methods stay in their own partials.
public partial class AdaptiveShellPage
{
    // ==================== Edit-record session / record panel ====================

    // Discount card shown in the items side panel and the element focused
    // when it closes.
    private DiscountCard? _cardPanelCard;
    private VisualElement? _cardPanelReturnFocusTo;

    /// <summary>
    /// Each call builds new edit content from the factory and puts its form view model on the
    /// session, so the coordinator works with this view's model.
    /// </summary>
    private void PresentEditRecord(FormSession session, BaseItem record)
    {
        var content = RecordPaneContentFactory.Create(record, true, this);
        if (content is null)
            return;
        ReplaceRecordPane();
        RecordPane.ShowContent(content, record);
        session.ViewModel = content.FormViewModel;
        AdaptiveSessionState.Current.SelectedItem = record;
        ApplyLayout();
        // The row preview appears only when the form view model can supply one.
        if (content.FormViewModel is IRecordPreviewSource editSource)
            ItemsPane.ShowRowPreview(editSource);
    }

    // ==================== New-record form ====================

    // The inline new-record card currently shown and where it is hosted.
    private InlineRecordFormCard? m_activeNewRecordCard;
    /// <summary>
    /// The host the card was placed in, which DismissNewRecord reads to know what to clear.
    /// </summary>
    private FormHostKind? m_activeNewRecordCardHost;

    /// <summary>
    /// Runs only after Present has checked RecordType.HasValue, which makes the non-null assertions
    /// here hold.
    /// </summary>
    private void PresentNewRecord(FormSession session)
    {
        bool freshCreation = session.ViewModel is null;
        if (session.ViewModel is null)
        {
            var section = session.Section;
            // A fresh new-record session without a section shows nothing.
            if (section is null)
                return;
            session.ViewModel = CreateNewRecordViewModel(session.RecordType!.Value, section, session.DocumentType);
        }

        var card = new InlineRecordFormCard { Host = this };
        card.Bind(session.RecordType!.Value, session.ViewModel);
        card.SizeChanged += OnNewRecordCardSizeChanged;
        // Metrics are applied before the card is measured. The width then falls back to the
        // placement's MaxWidth, or 760 when that is null, and SizeChanged corrects it.
        ApplyNewRecordCardMetrics(card, session);

        // Remember the list position and go to the top.
        if (freshCreation)
            ItemsPane.RememberScrollAndGoToTop();

        m_activeNewRecordCard = card;
        m_activeNewRecordCardHost = session.Placement.Host;
        // Header "+" toggle while the inline form is open.
        ItemsPane.SetAddRecordActive(true);

        // Only the ItemsPaneTop host is placed by this method.
        if (session.Placement.Host == FormHostKind.ItemsPaneTop)
            ItemsPane.ShowFormSlotCard(card, session.Placement.MaxWidth,
                session.ViewModel as IRecordPreviewSource);
        ApplyLayout();

        if (!freshCreation)
            card.FocusField(session.LastFocusedFieldKey);
    }

    private static IFormViewModel CreateNewRecordViewModel(RecordType type, Category section, DocumentType? documentType)
        => NewRecordViewModelFactory.Create(type, section, documentType);

    private void OnNewRecordCardSizeChanged(object? sender, EventArgs e)
    {
        // Events from a replaced card are ignored, and metrics are re-resolved only while the
        // active session is a new record.
        if (sender is not InlineRecordFormCard card || card != m_activeNewRecordCard)
            return;
        var session = InlineFormCoordinator.Current.Active;
        if (session is null || session.Kind != FormKind.NewRecord)
            return;
        ApplyNewRecordCardMetrics(card, session);
    }

    private void ApplyNewRecordCardMetrics(InlineRecordFormCard card, FormSession session)
    {
        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        var android = DeviceInfo.Platform == DevicePlatform.Android;
        // For example, an unmeasured card with MaxWidth 600 resolves for 600, and one with no
        // MaxWidth resolves for 760.
        var reported = card.Width > 0 ? card.Width : session.Placement.MaxWidth ?? 760;
        var metrics = FormMetricsDecision.Resolve(FormKind.NewRecord, session.Placement.Host, m_currentPanes,
            layout.IsCompact, android, reported);
        card.ApplyMetrics(metrics);
    }

    // ==================== Section / category form ====================

    // Inline Add/Edit category form, hosted by the category grid, the
    // Sections pane or the items form slot.
    private SectionFormView? m_activeSectionForm;
    private FormHostKind? m_activeSectionFormHost;

    /// <summary>
    /// A fresh EditSection with a section edits a clone of it, so a cancel leaves the catalog
    /// untouched. Any other fresh session gets a blank category view model. A session shown again
    /// reuses its own view model.
    /// </summary>
    private void PresentSectionForm(FormSession session)
    {
        bool fresh = session.ViewModel is null;
        CategoryDetailViewModel viewModel;
        if (session.ViewModel is null)
        {
            viewModel = session.Kind == FormKind.EditSection && session.Section is { } section
                ? new CategoryDetailViewModel((Category)section.Clone())
                : new CategoryDetailViewModel();
            session.ViewModel = viewModel;
        }
        else
        {
            viewModel = (CategoryDetailViewModel)session.ViewModel;
        }

        var form = new SectionFormView { Host = this };
        form.Bind(viewModel, ResolveSectionFormVariant(session.Placement.Host));
        // A delete from inside the form goes through the same handler as deletes from the grid and
        // sections list. DismissSectionForm unhooks it.
        form.DeleteRequested += OnCategoryDeleteRequested;
        form.SizeChanged += OnSectionFormSizeChanged;
        ApplySectionFormMetrics(form, session);

        m_activeSectionForm = form;
        // The host is stored so dismissal clears the place the form was actually put.
        m_activeSectionFormHost = session.Placement.Host;

        switch (session.Placement.Host)
        {
            // The category-grid host shows the form below the row; for edits the grid is
            // given the tile being edited.
            case FormHostKind.CategoryGridBelowRow:
                // The grid receives the category being edited, or null for a new one.
                CategoryGridPane.ShowSectionForm(form,
                    session.Kind == FormKind.EditSection ? viewModel.Item : null);
                break;
            case FormHostKind.SectionsListInPlace:
                SectionsPane.ShowSectionForm(form,
                    session.Kind == FormKind.EditSection ? viewModel.Item : null);
                break;
            case FormHostKind.ItemsPaneTop:
                // Replaces the Records list.
                ItemsPane.ShowFormSlotCard(form, session.Placement.MaxWidth);
                // Whether the records list under the form is dimmed follows the placement.
                ItemsPane.SetFormSlotDimmed(session.Placement.DimsRecordList);
                break;
        }

        // Editing the selected section: the ItemsPane header previews the form.
        if (session.Kind == FormKind.EditSection
            && ReferenceEquals(AdaptiveSessionState.Current.SelectedCategory, session.Section))
        {
            // The header previews the form only when the edited section is the selected category
            // instance, compared by reference.
            ItemsPane.SetHeaderPreview(viewModel.Form);
            ItemsPane.SetHeaderEditButtonActive(true);
        }

        // Focus is restored after the layout pass, and only for a form shown again.
        ApplyLayout();

        if (!fresh)
            form.FocusField(session.LastFocusedFieldKey);
    }

    /// <summary>
    /// Any host other than the two listed, including CategoryGridBelowRow, gets the grid card
    /// variant.
    /// </summary>
    private static SectionFormVariant ResolveSectionFormVariant(FormHostKind host)
        => host switch
        {
            FormHostKind.ItemsPaneTop => SectionFormVariant.HeaderCard,
            FormHostKind.SectionsListInPlace => SectionFormVariant.ListCard,
            _ => SectionFormVariant.GridCard
        };

    private void ApplySectionFormMetrics(SectionFormView card, FormSession session)
    {
        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        var android = DeviceInfo.Platform == DevicePlatform.Android;
        // The width falls back as in ApplyNewRecordCardMetrics: the measured width, then MaxWidth,
        // then 760.
        var reported = card.Width > 0 ? card.Width : session.Placement.MaxWidth ?? 760;
        var metrics = FormMetricsDecision.Resolve(session.Kind, session.Placement.Host, m_currentPanes,
            layout.IsCompact, android, reported);
        card.ApplyMetrics(metrics);
    }

    private void OnSectionFormSizeChanged(object? sender, EventArgs e)
    {
        // Replaced forms are ignored, and only section sessions re-resolve metrics.
        if (sender is not SectionFormView card || card != m_activeSectionForm)
            return;
        var session = InlineFormCoordinator.Current.Active;
        if (session is null
            || (session.Kind != FormKind.NewSection && session.Kind != FormKind.EditSection))
        {
            return;
        }
        ApplySectionFormMetrics(card, session);
    }

    /// <summary>
    /// Every reason gets the same teardown. The form is hidden from the host stored at
    /// presentation, and the header preview and edit button state are cleared. Only Moved also
    /// saves the focused field.
    /// </summary>
    private void DismissSectionForm(FormSession session, FormDismissReason reason)
    {
        var form = m_activeSectionForm;
        var host = m_activeSectionFormHost;

        if (form is not null)
        {
            form.SizeChanged -= OnSectionFormSizeChanged;
            form.DeleteRequested -= OnCategoryDeleteRequested;
            if (reason == FormDismissReason.Moved)
                session.LastFocusedFieldKey = form.GetFocusedFieldKey();
        }

        // A null host matches no case, and only the shared cleanup below runs.
        switch (host)
        {
            case FormHostKind.CategoryGridBelowRow:
                CategoryGridPane.HideSectionForm();
                break;
            case FormHostKind.SectionsListInPlace:
                SectionsPane.HideSectionForm();
                break;
            case FormHostKind.ItemsPaneTop:
                ItemsPane.ClearFormSlotCard();
                ItemsPane.SetFormSlotDimmed(false);
                break;
        }

        m_activeSectionForm = null;
        m_activeSectionFormHost = null;
        ItemsPane.SetHeaderPreview(null);
        ItemsPane.SetHeaderEditButtonActive(false);
        ApplyLayout();
    }

    // ==================== Form presenter (Present / Dismiss) ====================

    void IFormPresenter.Present(FormSession session)
    {
        // Card and TOTP side panel forms are checked before the generic record paths because they
        // share the NewRecord and EditRecord kinds. A new record without RecordType, or an edit
        // without Record, is not presented.
        switch (session.Kind)
        {
            case FormKind.NewRecord:
            case FormKind.EditRecord:
                if (IsCardFormSession(session))
                {
                    PresentCardForm(session);
                    return;
                }
                if (IsTotpFormSession(session))
                {
                    PresentTotpForm(session);
                    return;
                }

                if (session.Kind == FormKind.NewRecord)
                {
                    if (session.RecordType.HasValue)
                        PresentNewRecord(session);
                }
                else if (session.Record is { } record)
                {
                    PresentEditRecord(session, record);
                }
                break;

            case FormKind.NewSection:
            case FormKind.EditSection:
                PresentSectionForm(session);
                break;
        }
    }

    void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
    {
        // The card and TOTP cases route by the token of the form actually shown. A session not
        // shown there falls through to the kind-based handling.
        if (IsShownInCardForm(session))
        {
            DismissCardForm(session, reason);
            return;
        }
        if (IsShownInTotpForm(session))
        {
            DismissTotpForm(session, reason);
            return;
        }

        if (session.Kind == FormKind.EditRecord)
        {
            // The row preview is hidden for every reason, and the call is told whether the edit
            // was saved.
            ItemsPane.HideRowPreview(reason == FormDismissReason.Saved);
            switch (reason)
            {
                case FormDismissReason.Saved:
                    RecordPane.ReturnToViewMode();
                    break;
                // This guarded case has to come before the plain Cancelled case to take effect. It
                // closes the record instead of returning the pane to view mode.
                case FormDismissReason.Cancelled when session.EditExitKind == EditRecordExit.CloseRecordCard:
                    CloseOpenRecord();
                    break;
                case FormDismissReason.Cancelled:
                    RecordPane.ReturnToViewMode();
                    break;
                // Destroyed/Moved: column handoff, nothing to restore.
            }
            return;
        }

        if (session.Kind == FormKind.NewRecord)
        {
            DismissNewRecord(session, reason);
            return;
        }

        if (session.Kind == FormKind.NewSection || session.Kind == FormKind.EditSection)
            DismissSectionForm(session, reason);
    }

    private void DismissNewRecord(FormSession session, FormDismissReason reason)
    {
        var card = m_activeNewRecordCard;
        var cardHost = m_activeNewRecordCardHost;

        if (card is not null)
        {
            card.SizeChanged -= OnNewRecordCardSizeChanged;
            if (reason == FormDismissReason.Moved)
                session.LastFocusedFieldKey = card.GetFocusedFieldKey();
        }
        // Only the ItemsPaneTop placement had a slot card to clear.
        if (cardHost == FormHostKind.ItemsPaneTop)
            ItemsPane.ClearFormSlotCard();

        m_activeNewRecordCard = null;
        m_activeNewRecordCardHost = null;
        // The header "+" toggle turns off for every reason.
        ItemsPane.SetAddRecordActive(false);

        switch (reason)
        {
            // A cancel caused by Escape, a section switch or a rail switch leaves the scroll
            // position and the selection alone. Any other trigger restores the scroll and reopens
            // the record that was open before the form.
            case FormDismissReason.Cancelled:
                // Restore the list position and re-show the previously open record.
                if (session.CloseTrigger is not (FormTrigger.Escape or FormTrigger.SelectOtherSection or FormTrigger.RailSwitch))
                {
                    ItemsPane.RestoreRememberedScroll();
                    if (session.PreviouslyOpenRecord is { } previous)
                        ((IRecordPaneHost)this).TryShowRecordInPane(previous, false);
                }
                break;
            case FormDismissReason.Saved:
            case FormDismissReason.Destroyed:
            case FormDismissReason.Moved:
                // Reveal/focus paths re-render and own placement from here.
                break;
        }

        ApplyLayout();
    }

    void IFormPresenter.FlushPendingInput(FormSession session)
    {
        // Card and TOTP side panel forms have nothing flushed here.
        if (IsShownInCardForm(session) || IsShownInTotpForm(session))
            return;
        if (session.Kind == FormKind.EditRecord)
            RecordPane.FlushPendingInput();
        else if (session.Kind == FormKind.NewRecord)
            m_activeNewRecordCard?.FlushPendingInput();
    }

    void IFormPresenter.FocusFirstField(FormSession session)
    {
        // Shown side panel forms are served first by token, the rest by kind.
        if (IsShownInCardForm(session))
        {
            m_cardFormCard?.FocusFirstField();
            return;
        }
        if (IsShownInTotpForm(session))
        {
            m_totpFormCard?.FocusFirstField();
            return;
        }

        if (session.Kind == FormKind.NewRecord)
            m_activeNewRecordCard?.FocusFirstField();
        else if (session.Kind == FormKind.NewSection || session.Kind == FormKind.EditSection)
            m_activeSectionForm?.FocusFirstField();
        else if (session.Kind == FormKind.EditRecord)
            RecordPane.FocusFirstEditField();
    }

    Task IFormPresenter.RevealAfterSaveAsync(FormSession session, FormSaveResult result)
    {
        // Routes by type and placement rather than by the form shown. An EditRecord outside the
        // side panels gets no reveal and completes at once.
        if (IsCardFormSession(session))
            return RevealCardSavedAsync(session, result);
        if (IsTotpFormSession(session))
            return RevealTotpSavedAsync(session, result);

        if (session.Kind == FormKind.NewRecord)
            return RevealNewRecordSavedAsync(session, result);

        if (session.Kind == FormKind.NewSection || session.Kind == FormKind.EditSection)
            return RevealSectionSavedAsync(session, result);

        return Task.CompletedTask;
    }

    // Reload the catalog; a newly added section is then selected and its
    // items list opened.
    private async Task RevealSectionSavedAsync(FormSession session, FormSaveResult result)
    {
        // Without a saved GUID nothing is revealed. Both new and edited sections reload the
        // catalog, but only a new one goes on to be opened.
        if (result.SavedGuid is not { } guid)
            return;

        await AdaptiveSessionState.Current.Categories.ReloadAsync();
        if (session.Kind != FormKind.NewSection)
            return;

        var created = AdaptiveSessionState.Current.Categories.Categories
            .FirstOrDefault(c => c.GUID == guid);
        if (created is null)
            return;

        // The session state may decline the selection, in which case the new section is not
        // opened.
        if (!await AdaptiveSessionState.Current.TrySelectCategoryAsync(created, this))
            return;
        // A new items list is created for the section and replaces the current one before the
        // layout pass.
        var itemsViewModel = new ItemsViewModel(created.GUID, created.Name, false);
        AdaptiveSessionState.Current.ReplaceItems(itemsViewModel);
        ApplyLayout();
        jalsaTix.Services.AnalyticsService.TrackItemsPage(created.Name);
    }

    private async Task RevealNewRecordSavedAsync(FormSession session, FormSaveResult result)
    {
        if (result.SavedGuid is not { } guid)
            return;

        var itemsViewModel = AdaptiveSessionState.Current.Items;
        // The reveal applies only when the Categories section still shows the list of the
        // session's section, compared by ordinal GUID.
        bool sameList = AdaptiveSessionState.Current.SelectedSection == Services.Layout.ShellSection.Categories
                        && itemsViewModel is not null
                        && string.Equals(itemsViewModel.CategoryGUID, session.SectionGuid, StringComparison.Ordinal);
        if (!sameList || itemsViewModel is null)
            return; // session belonged to a window that is gone; save stands

        await itemsViewModel.ReloadAsync();
        var saved = itemsViewModel.Items.FirstOrDefault(i => i.GUID == guid);

        bool filtered = !string.IsNullOrEmpty(itemsViewModel.Query);
        // The decision takes the compact flag, the pane count and whether the saved record was
        // found and filtered. Only the two ClearSearch actions lead to a second reload below.
        var action = PostSaveRevealDecision.Resolve(AdaptiveLayoutService.Current.CurrentLayout.IsCompact,
            m_currentPanes, true, saved is not null, filtered);

        if (action == PostSaveAction.ClearSearchThenHighlight || action == PostSaveAction.ClearSearchThenOpen)
        {
            // Reveal inside a filtered window: clear the search, then reveal.
            ItemsPane.ClearSearchQuery();
            await itemsViewModel.ReloadAsync();
            saved = itemsViewModel.Items.FirstOrDefault(i => i.GUID == guid);
            // ClearSearchThenHighlight turns into HighlightInList and does not open the record, but the record
            // is still scrolled to and highlighted below.
            action = action == PostSaveAction.ClearSearchThenHighlight
                ? PostSaveAction.HighlightInList
                : PostSaveAction.OpenInRecordPane;
        }

        // A record missing even after the reload is not revealed.
        if (saved is null)
            return;

        if (action == PostSaveAction.OpenInRecordPane)
            ((IRecordPaneHost)this).TryShowRecordInPane(saved, editMode: false);
        // Runs for both OpenInRecordPane and HighlightInList, so a found record is always highlighted.
        ItemsPane.ScrollToAndHighlight(saved);
        // The categories are reloaded after the reveal.
        await AdaptiveSessionState.Current.Categories.ReloadAsync();
    }

    void IFormPresenter.RestoreFocusToOrigin(FormSession session)
    {
        // TOTP forms have their own focus rules; the rest depend on origin.
        if (IsTotpFormSession(session))
        {
            RestoreFocusAfterTotpForm(session);
            return;
        }

        if (session.Kind == FormKind.NewRecord)
        {
            if (session.Origin == FormOrigin.AddRecordButton)
                ItemsPane.FocusAddRecordButton();
        }
        else if (session.Kind == FormKind.EditRecord)
        {
            // A discount-card edit from the panel's Edit button returns there, unless it exited
            // with CloseRecordCard, which closes the panel.
            if (session.Origin == FormOrigin.SidePanelEditButton && session.RecordType == RecordType.DiscountCard
                && session.EditExitKind != EditRecordExit.CloseRecordCard)
                ItemsPane.FocusSidePanelEdit();
        }
    }

    /// <summary>
    /// Takes the pending autofill data from the App. Item1 is the category to open and Item2 is
    /// passed with the new password form request. If the selection is declined, the method returns
    /// before any form opens.
    /// </summary>
    private async Task TryOpenPendingAutofillSaveAsync()
    {
        if (Microsoft.Maui.Controls.Application.Current is not App app)
            return;
        if (await app.TakePendingAutofillSaveDataAsync() is not { } data)
            return;

        if (!await AdaptiveSessionState.Current.TrySelectCategoryAsync(data.Item1, this))
            return;
        var itemsViewModel = new ItemsViewModel(data.Item1.GUID, data.Item1.Name, false);
        AdaptiveSessionState.Current.ReplaceItems(itemsViewModel);
        ApplyLayout();

        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.NewRecord, RecordType.Password, data.Item1, null, FormOrigin.Autofill, this, this,
            data.Item2));
    }
}
