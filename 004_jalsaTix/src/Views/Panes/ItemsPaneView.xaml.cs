/*
 * Runs a pane that lists records. It binds the ItemsViewModel's items into ItemsListView, and in
 * wide layouts it binds them through an InlineDetailCollection so a record detail row can be
 * inserted next to its anchor item. Wide (non-compact) layouts also get a pane header with the
 * category name, note, colour stripe and edit button, a sort picker, and side-panel events that
 * the pane re-raises as its own. Edit previews travel two ways: a RecordPreviewFeed's current
 * value is mirrored into AdaptiveSessionState, and a RecordRowPreviewView is placed in
 * FormPreviewSlot. Add-record requests branch on the category kind, check a feature quota, and
 * then ask InlineFormCoordinator to open a new-record form on Host, which must be an
 * IFormPresenter.
 */
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib;
using jalsaTix.ItemDataLib.Cards;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.Popups;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView, IPaneView
{
    private const double MinFormSlotHeight = 220;
    /// <summary>
    /// Fallback height returned by FormPreviewSlotHeight while FormPreviewSlot has not yet been
    /// given a positive height.
    /// </summary>
    private const double DefaultPreviewRowHeight = 60;
    /// <summary>
    /// How long a hidden preview stays published when HideRowPreview is asked to wait for a reload.
    /// </summary>
    private const int PreviewReleaseDelayMs = 2500;
    private const long RowActivationDedupMs = 400;
    private const double WideDocumentColumnSpacing = 4;
    /// <summary>
    /// The feed whose Current value is mirrored into AdaptiveSessionState; null whenever no row
    /// preview is active.
    /// </summary>
    private RecordPreviewFeed? _editPreviewFeed;
    /// <summary>
    /// Created lazily on the first delayed hide and then reused for every later one.
    /// </summary>
    private IDispatcherTimer? _previewReleaseTimer;
    private RecordRowPreviewView? _formPreviewView;
    private bool m_bLockSelectItem;
    private bool m_bSwipeSelectItem;
    private double m_fSwipeOffset;
    private SwipeView? m_swipeView;
    private bool _checkValidPassword;
    private Category? _headerCategory;
    private bool _suppressSortPickerEvent;
    private int? _lastAppliedItemColumns;
    private SidePanelMode? m_sidePanelMode;
    private bool m_sidePanelHoldsForm;
    private bool m_sidePanelHiding;
    private SidePanelHostKind m_sidePanelHost;
    private bool m_sidePanelHoldsRecordDetail;
    private SectionFormState? _headerPreview;
    private InlineDetailCollection<BaseItem>? _detailProjection;
    private RecordDetailEntry? _detailEntry;
    private BaseItem? _detailAnchor;
    private View? _detailView;
    private int _lastFirstVisibleItemIndex;
    private int _rememberedScrollIndex;
    private bool _hasRememberedScroll;
    private string? _lastRowActivationGuid;
    private long _lastRowActivationTicks;
    private TapSample? _lastCardTap;

    /// <summary>
    /// Releases any earlier feed first so only one feed is subscribed at a time. It then publishes
    /// the current value at once, so session state does not wait for the first Changed event.
    /// </summary>
    internal void ShowRowPreview(IRecordPreviewSource source)
    {
        ReleaseRowPreview();
        _editPreviewFeed = new RecordPreviewFeed(source);
        _editPreviewFeed.Changed += OnEditPreviewChanged;
        AdaptiveSessionState.Current.SetRowPreview(_editPreviewFeed.Current);
    }

    private void OnEditPreviewChanged(object? sender, EventArgs _)
    {
        // Ignores Changed raised by a feed that is no longer the active one. A feed hidden with
        // waitForReload is detached but stays subscribed until it is released.
        if (ReferenceEquals(sender, _editPreviewFeed))
            AdaptiveSessionState.Current.SetRowPreview(_editPreviewFeed?.Current);
    }

    /// <summary>
    /// With waitForReload false the preview is dropped at once. Otherwise the feed is detached from
    /// its source but its last value stays in session state until the timer fires 2500 ms later and
    /// ReleaseRowPreview clears it.
    /// </summary>
    internal void HideRowPreview(bool waitForReload)
    {
        if (_editPreviewFeed is null)
            return;

        if (!waitForReload)
        {
            ReleaseRowPreview();
            return;
        }

        _editPreviewFeed.Detach();
        _previewReleaseTimer ??= CreatePreviewReleaseTimer();
        // Stop before Start restarts the countdown, so a second delayed hide gets the full 2500 ms
        // again.
        _previewReleaseTimer.Stop();
        _previewReleaseTimer.Start();
    }

    private IDispatcherTimer CreatePreviewReleaseTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(PreviewReleaseDelayMs);
        // Single-shot: the tick releases the preview once and the timer then stays idle until the
        // next delayed hide.
        timer.IsRepeating = false;
        timer.Tick += (_, _) => ReleaseRowPreview();
        return timer;
    }

    private void ReleaseRowPreview()
    {
        // Stopping the timer first means a pending tick cannot later release a feed that
        // ShowRowPreview has installed in the meantime.
        _previewReleaseTimer?.Stop();
        if (_editPreviewFeed is null)
            return;

        _editPreviewFeed.Changed -= OnEditPreviewChanged;
        _editPreviewFeed.Detach();
        _editPreviewFeed = null;
        // Clears the preview from shared session state so other views stop showing it.
        AdaptiveSessionState.Current.SetRowPreview(null);
    }

    private void ShowFormRowPreview(IRecordPreviewSource? source)
    {
        // Always clears the old preview first; a null source therefore leaves the slot empty and
        // hidden.
        ClearFormRowPreview();
        if (source is null)
            return;

        _formPreviewView = new RecordRowPreviewView(source);
        FormPreviewSlot.Content = _formPreviewView;
        FormPreviewSlot.IsVisible = true;
    }

    private void ClearFormRowPreview()
    {
        // Detaches the old view before dropping it so it stops tracking its source.
        _formPreviewView?.Detach();
        _formPreviewView = null;
        FormPreviewSlot.Content = null;
        FormPreviewSlot.IsVisible = false;
    }

    private double FormPreviewSlotHeight()
    {
        // An unmeasured view has no positive Height, so the 60-unit default is used until layout
        // gives the slot a real size.
        return FormPreviewSlot.Height > 0 ? FormPreviewSlot.Height : DefaultPreviewRowHeight;
    }

    public Page? Host { get; set; }

    /// <summary>
    /// Direct cast: a BindingContext of another type throws here, whereas IsQuickAccess uses 'as'
    /// and yields false.
    /// </summary>
    private ItemsViewModel? ViewModel => (ItemsViewModel?)BindingContext;

    public bool IsQuickAccess => (BindingContext as ItemsViewModel)?.IsQuickAccess == true;

    private readonly double m_fSwipeMIN = 3;
    /// <summary>
    /// Read once when the instance is created; a later layout change does not alter this pane's
    /// wide or compact setup.
    /// </summary>
    private readonly bool m_isWideLayout = !AdaptiveLayoutService.Current.CurrentLayout.IsCompact;
    private ContentPaneCount m_currentPanes = ContentPaneCount.Single;
    private string _addRecordLabel = AppResource.ItemsAddRecord;
    private readonly DataTemplate _recordDetailTemplate = new DataTemplate(() => new RecordDetailSlotView());
    /// <summary>
    /// Caches one DetailAwareTemplateSelector per item template, so WithDetailTemplate returns the
    /// same selector instance each time it is given the same template.
    /// </summary>
    private readonly Dictionary<DataTemplate, DataTemplate> _detailAwareTemplates = new();

    public ItemsPaneView()
    {
        InitializeComponent();
        LoadItemTemplates();
        ItemsListView.SizeChanged += OnItemsListViewSizeChanged;
        ItemsListView.HandlerChanged += (_, _) => ConfigureNativeItemsList();
        // All header, sort and side-panel wiring exists only in wide layouts; compact panes keep
        // the XAML defaults.
        if (m_isWideLayout)
        {
            PaneHeaderRow.IsVisible = true;
            ToolbarRow.ColumnSpacing = 8;
            ItemsSortCaption.IsVisible = true;
            ItemsSortPicker.IsVisible = true;
            ApplyWideLayoutGeometry();
            // The side panel's back, close, edit and more requests are re-raised as this pane's
            // own events, with the pane as sender.
            RecordSidePanel.BackRequested += (_, _) => RecordSidePanelBackRequested?.Invoke(this, EventArgs.Empty);
            RecordSidePanel.CloseRequested += (_, _) => RecordSidePanelCloseRequested?.Invoke(this, EventArgs.Empty);
            RecordSidePanel.EditRequested += (_, _) => RecordSidePanelEditRequested?.Invoke(this, EventArgs.Empty);
            RecordSidePanel.MoreRequested += (_, _) => RecordSidePanelMoreRequested?.Invoke(this, EventArgs.Empty);
            SizeChanged += OnItemsPaneSizeChangedForSidePanel;
            SizeChanged += OnItemsPaneSizeChangedForFormSlot;
        }
    }

    private void ApplyWideLayoutGeometry()
    {
        ContentGrid.Padding = new Thickness(20, 16, 20, 0);
        PaneHeaderRow.Margin = new Thickness(0, 0, 0, 14);
        ToolbarRow.Margin = new Thickness(0, 0, 0, 12);
        // Each pane style is applied only if the application resources exist and the key resolves
        // to a Style; otherwise the XAML style stays.
        if (Application.Current?.Resources is { } resources)
        {
            if (resources.TryGetValue("PaneSearchBarStyle", out var searchStyle)
                && searchStyle is Style paneSearchStyle)
                SearchBarItem.Style = paneSearchStyle;

            if (resources.TryGetValue("PaneSortPickerStyle", out var pickerStyle)
                && pickerStyle is Style pickerSurfaceStyle)
                ItemsSortPicker.Style = pickerSurfaceStyle;
        }
    }

    public void SetInitialCheckValidPassword(bool value)
    {
        _checkValidPassword = value;
    }

    public void SetHeaderCategory(Category? category)
    {
        // Drops any live preview so the header shows the stored category, not a stale edit.
        _headerCategory = category;
        SetHeaderPreview(null);
        if (!m_isWideLayout)
            return;
        RefreshHeaderDisplay();
        // Editing is offered only for a category that SectionRules does not treat as standard; a
        // null category hides the button.
        var canEdit = category is not null
            && !SectionRules.IsStandard(category.GUID, category.Flag);
        PaneHeaderEditSectionButton.IsVisible = canEdit;
        // The accessible name includes the category name, or falls back to the generic edit title
        // when there is no category.
        AutomationNameHelper.SetName(
            PaneHeaderEditSectionButton,
            category is not null
                ? string.Format(AppResource.SectionEditButtonName, category.Name)
                : AppResource.SectionEditTitle);
    }

    public event EventHandler<Category>? HeaderEditSectionRequested;

    /// <summary>Binds (or clears) a live-edit preview onto the pane header.</summary>
    public void SetHeaderPreview(SectionFormState? preview)
    {
        // Unsubscribes the old preview before taking the new one, so only one preview can drive
        // the header.
        if (_headerPreview is not null)
            _headerPreview.PreviewChanged -= OnHeaderPreviewChanged;
        _headerPreview = preview;
        if (preview is not null)
            preview.PreviewChanged += OnHeaderPreviewChanged;
        RefreshHeaderDisplay();
    }

    private void OnHeaderPreviewChanged(object? sender, EventArgs e) => RefreshHeaderDisplay();

    private void RefreshHeaderDisplay()
    {
        if (!m_isWideLayout)
            return;
        // A preview always counts as having a category, so its colour is shown; a placeholder name
        // shows as an empty header name.
        if (_headerPreview is { } preview)
        {
            ApplyHeaderDisplay(
                preview.IsPreviewNamePlaceholder ? string.Empty : preview.PreviewName,
                preview.PreviewNote,
                preview.PreviewColor,
                hasCategory: true);
        }
        else
        {
            ApplyHeaderDisplay(
                _headerCategory?.Name ?? string.Empty,
                _headerCategory?.Note1 ?? string.Empty,
                _headerCategory is not null ? Color.FromUint(_headerCategory.ColorRGB) : Colors.Transparent,
                hasCategory: _headerCategory is not null);
        }
    }

    private void ApplyHeaderDisplay(string name, string note, Color color, bool hasCategory)
    {
        PaneHeaderCategoryName.Text = name;
        PaneHeaderAccentStripe.Color = hasCategory ? color : Colors.Transparent;
        PaneHeaderCategoryNote.Text = note;
    }

    /// <summary>Tints the header edit button while it is active.</summary>
    internal void SetHeaderEditButtonActive(bool active)
    {
        if (!m_isWideLayout)
            return;
        // Falls back to transparent when Application.Current is null or the resource is not a
        // Color.
        PaneHeaderEditSectionButton.BackgroundColor = active
            ? Application.Current?.Resources["OverlayWhite12"] as Color ?? Colors.Transparent
            : Colors.Transparent;
    }

    private void OnHeaderEditSectionClicked(object? sender, EventArgs e)
    {
        if (_headerCategory is not null)
            HeaderEditSectionRequested?.Invoke(this, _headerCategory);
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Each time an ItemsViewModel becomes the context, the pane hooks its result event and
        // rebuilds the collection layout. Wide layouts also refresh the sort choices and the
        // view-toggle button.
        if (BindingContext is ItemsViewModel vm)
        {
            vm.ExecuteResultEvent += ResultLoadItemsCommand;
            UpdateCollectionViewLayout();
            if (m_isWideLayout)
            {
                UpdateSortPickerItems();
                // The toggle's visibility comes from ItemsPaneHeaderDecision, with compact fixed
                // to false because this branch runs only in wide layouts.
                ViewToggleButton.IsVisible = ItemsPaneHeaderDecision.ShouldShowViewToggle(
                    isCompactLayout: false,
                    isDiscountCardsCategory: vm.IsCategoryDiscountCards);
                UpdateHeaderViewToggleIcon();
            }
            ApplyDiscountCardHeaderLabels(vm.IsCategoryDiscountCards);
        }
    }

    private void ApplyDiscountCardHeaderLabels(bool isDiscountCards)
    {
        // The search placeholder changes in every layout; the add-button label below changes only
        // in wide ones.
        SearchBarItem.Placeholder = isDiscountCards ? AppResource.CardSearchPlaceholder : AppResource.SearchItems;
        if (!m_isWideLayout)
            return;
        // The label is looked up by key; if that key has no string, the generic Add Record text is
        // used.
        _addRecordLabel = AppResource.ResourceManager.GetString(
                              ItemsPaneHeaderDecision.AddButtonTextKey(isDiscountCards))
                          ?? AppResource.ItemsAddRecord;
        ApplyAddRecordButtonLabel();
    }

    private void ApplyAddRecordButtonLabel()
    {
        // In a single-pane layout the button shows no text, but its accessible name still carries
        // the label so screen readers announce it.
        var isFullSlot = m_currentPanes == ContentPaneCount.Single;
        ItemsAddRecordButton.Text = isFullSlot ? string.Empty : _addRecordLabel;
        AutomationNameHelper.SetName(ItemsAddRecordButton, _addRecordLabel);
    }

    public void ClearItemsSource()
    {
        // Any exception from clearing the source is swallowed, so callers can clear the list at
        // any point.
        try
        {
            ItemsListView.ItemsSource = null;
        }
        catch
        {
        }
    }

    public void SetSearchEnabled(bool enabled)
    {
        if (SearchBarItem is not null)
        {
            // Sets both IsEnabled and IsReadOnly, so a disabled search bar also refuses text
            // input.
            SearchBarItem.IsEnabled = enabled;
            SearchBarItem.IsReadOnly = !enabled;
        }
    }

    public void SetSelectCategoryHintVisible(bool visible)
    {
        // The hint and the content grid are mutually exclusive: one is shown only while the other
        // is hidden.
        SelectCategoryHintLayout.IsVisible = visible;
        ContentGrid.IsVisible = !visible;
    }

    public void RequestFocus()
    {
        if (SearchBarItem.IsVisible)
            SearchBarItem.Focus();
    }

    /// <summary>Moves focus to the Add Record button.</summary>
    internal void FocusAddRecordButton() => ItemsAddRecordButton.Focus();

    /// <summary>Resets the list search filter if one is active.</summary>
    internal void ClearSearchQuery()
    {
        if (!string.IsNullOrEmpty(SearchBarItem.Text))
            SearchBarItem.Text = string.Empty;
    }

    /// <summary>
    /// Scrolls <paramref name="item"/> into view and holds the row highlight for two seconds.
    /// </summary>
    internal void ScrollToAndHighlight(BaseItem item)
    {
        // Scrolls without animation so the row is already in view when the two-second highlight
        // starts.
        ItemsListView.ScrollTo(item, null, ScrollToPosition.MakeVisible, animate: false);
        AdaptiveSessionState.Current.HighlightForTwoSeconds(item);
    }

    private async void OnAddRecordClicked(object? sender, EventArgs e)
    {
        await AddNewRecordAsync();
    }

    public async Task AddNewRecordAsync()
    {
        // Does nothing without a Host or in quick-access mode. The checks below run in order, so a
        // category flagged as cards wins over discount cards and documents; any other category
        // gets a password record.
        if (Host is null || IsQuickAccess)
            return;

        if (ViewModel!.IsCategoryCards)
            await AddCardAsync();
        else if (ViewModel.IsCategoryDiscountCards)
            await AddDiscountCardAsync();
        else if (ViewModel.IsCategoryDocuments)
            await AddDocumentAsync();
        else
            await AddItemAsync();
    }

    private async Task AddItemAsync()
    {
        var host = Host;
        // Needs a host that can present forms and a header category. The quota is checked against
        // the count of all items.
        if (host is not IFormPresenter presenter || _headerCategory is null)
            return;

        var items = await ViewModel!.GetCountAllItems();
        if (!Features.IsAvailableNewItems(items))
        {
            ShowAddRecordSubscriptionPopup();
            return;
        }

        // Record is null because the form creates a new record rather than editing one.
        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.NewRecord,
            RecordType.Password,
            _headerCategory,
            Record: null,
            Origin: FormOrigin.AddRecordButton,
            presenter,
            host));
    }

    private async Task AddDocumentAsync()
    {
        if (Host is null)
            return;

        // The document type is chosen first. If the popup returns no type, nothing opens, and the
        // subscription offer appears only when new documents are unavailable.
        var documentTypePopup = new DocumentTypeSelectionPopup();
        await Host.ShowPopupAsync(documentTypePopup);
        if (documentTypePopup.SelectedDocumentType is null)
        {
            if (!Features.IsAvailableNewDocuments())
                ShowAddRecordSubscriptionPopup();
            return;
        }

        // This check comes after the popup, so the type popup can appear even on a host that
        // cannot present forms.
        if (Host is not IFormPresenter presenter || _headerCategory is null)
            return;

        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.NewRecord,
            RecordType.Document,
            _headerCategory,
            Record: null,
            Origin: FormOrigin.AddRecordButton,
            presenter,
            Host,
            null,
            documentTypePopup.SelectedDocumentType));
    }

    private async Task AddCardAsync()
    {
        var host = Host;
        if (host is not IFormPresenter presenter || _headerCategory is null)
            return;

        var items = await ViewModel!.GetCountAllItems();
        if (!Features.IsAvailableNewItems(items))
        {
            ShowAddRecordSubscriptionPopup();
            return;
        }

        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.NewRecord,
            RecordType.CreditCard,
            _headerCategory,
            Record: null,
            Origin: FormOrigin.AddRecordButton,
            presenter,
            host));
    }

    private async Task AddDiscountCardAsync()
    {
        var host = Host;
        if (host is not IFormPresenter presenter || _headerCategory is null)
            return;

        // Discount cards have their own count and quota, separate from the all-items count used
        // for other records.
        var dcs = await ViewModel!.GetCountDiscountCards();
        if (!Features.IsAvailableNewDiscountCard(dcs))
        {
            ShowAddRecordSubscriptionPopup();
            return;
        }

        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.NewRecord,
            RecordType.DiscountCard,
            _headerCategory,
            Record: null,
            Origin: FormOrigin.AddRecordButton,
            presenter,
            host));
    }

    /// <summary>
    /// Shows the subscription offer when a new record is not available on the current plan.
    /// </summary>
    private async void ShowAddRecordSubscriptionPopup()
        => await SubscriptionView.ShowSubscriptionOfferAsync(Host);

    /// <summary>
    /// Gates create affordances: the host page's FAB, or otherwise the in-pane search and
    /// Add Record controls.
    /// </summary>
    internal void SetAddRecordInteractionEnabled(bool enabled)
    {
        // On an ItemsPage only the floating add button is toggled; the in-pane search and Add
        // Record button are left as they are.
        if (Host is ItemsPage itemsPage)
        {
            itemsPage.ShowFabButton(enabled);
            return;
        }

        SetSearchEnabled(enabled);
        ItemsAddRecordButton.IsEnabled = enabled;
    }

    private DataTemplate WithDetailTemplate(DataTemplate template)
    {
        // Compact layouts, or a null template, get the template unchanged; wide layouts get a
        // selector that pairs it with the record detail template.
        if (!m_isWideLayout || template is null)
            return template;
        if (!_detailAwareTemplates.TryGetValue(template, out var detailAware))
        {
            detailAware = new DetailAwareTemplateSelector
            {
                ItemTemplate = template,
                DetailTemplate = _recordDetailTemplate,
            };
            _detailAwareTemplates[template] = detailAware;
        }
        return detailAware;
    }

    /// <summary>
    /// Binds the list through the detail-insertion projection and reapplies the current
    /// record detail.
    /// </summary>
    private void AttachDetailProjection()
    {
        // Detaches the old projection and forgets its entry before rebinding, so no stale detail
        // row survives.
        _detailProjection?.Detach();
        _detailProjection = null;
        _detailEntry = null;
        // Removes any binding on ItemsSource so it cannot replace the projection assigned below.
        ItemsListView.RemoveBinding(ItemsView.ItemsSourceProperty);
        // Without a view model that has items, the list is simply emptied.
        if (BindingContext is not ItemsViewModel { Items: { } source })
        {
            ItemsListView.ItemsSource = null;
            return;
        }

        // The projection identifies items by GUID, which is how the detail row finds its anchor
        // item.
        _detailProjection = new InlineDetailCollection<BaseItem>(source, item => item.GUID);
        ItemsListView.ItemsSource = _detailProjection;

        // The new projection starts with no detail entry, so the current detail, if any, is put
        // back here.
        ReapplyRecordDetail();
    }

    internal void ShowRecordDetail(BaseItem anchor, View detail)
    {
        // Treated as a repeat only when both the view object and the anchor GUID (compared
        // ordinally) match the current detail. For example, a second call with the same record and
        // view returns early if the detail is already placed in the list or in RecordSlot.
        var keepScroll = ReferenceEquals(_detailView, detail)
            && string.Equals(_detailAnchor?.GUID, anchor.GUID, StringComparison.Ordinal);
        _detailAnchor = anchor;
        _detailView = detail;
        if (keepScroll && (_detailEntry is not null || RecordSlot.Content is not null))
            return;
        PlaceRecordDetail(scrollIntoView: true);
    }

    internal bool IsRecordDetailView(View view) => ReferenceEquals(_detailView, view);

    /// <summary>Replaces the live detail entry with a new one for the current detail view
    /// and scrolls it into view.</summary>
    internal void RefreshRecordDetail()
    {
        // Needs a detail view, a projection and a live entry. It wraps the same view in a new
        // RecordDetailEntry, swaps that in place of the old entry, and scrolls to it.
        if (_detailView is null || _detailProjection is null || _detailEntry is null)
            return;
        _detailEntry = new RecordDetailEntry(_detailView);
        _detailProjection.ReplaceDetail(_detailEntry);
        ScrollDetailIntoView(_detailEntry);
    }
}
