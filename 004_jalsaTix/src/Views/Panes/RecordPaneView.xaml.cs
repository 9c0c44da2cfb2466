/*
 * Hosts one record's pane content and switches between the view card and an inline edit card as
 * the content's edit mode changes. ShowContent detaches any earlier content, subscribes to the new
 * content's edit-mode and close events, and also to property changes when its form view model is a
 * DocumentDetailViewModel. It then calls ApplyMode, which builds or removes the edit card, toggles
 * ViewCard and EditCardHost, recolors the view card and raises LayoutInvalidated. DetachContent
 * undoes those subscriptions and calls the content's OnPaneDisappearing. The edit card's metrics
 * come from FormMetricsDecision and are reapplied on each SizeChanged.
 */
using System.ComponentModel;
using jalsaTix.Resources;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.Records;
using jalsaTix.Views.Forms;
using MauiColors = Microsoft.Maui.Graphics;
using MauiControls = Microsoft.Maui.Controls;
using MauiDevices = Microsoft.Maui.Devices;

namespace jalsaTix.Views.Panes;

/// <summary>
/// Right-pane host for a record's content; while the content is in edit mode an
/// inline edit card replaces the view card.
/// </summary>
public partial class RecordPaneView : MauiControls.ContentView, IPaneView
{
    /// <summary>
    /// _content, _record and _document are set in ShowContent and cleared in DetachContent;
    /// _editCard is set only by EnsureEditCard and cleared only by RemoveEditCard.
    /// </summary>
    private IRecordPaneContent? _content;
    private BaseItem? _record;
    private InlineRecordFormCard? _editCard;
    private DocumentDetailViewModel? _document;

    public RecordPaneView()
    {
        InitializeComponent();
    }

    public event EventHandler? CloseRequested;
    public event EventHandler? LayoutInvalidated;

    public bool HasContent => _content != null;

    public void ShowContent(IRecordPaneContent content, BaseItem record)
    {
        // Detaching first unsubscribes the previous content's handlers, so a replaced content can
        // no longer drive ApplyMode or close this pane.
        DetachContent();
        _content = content;
        _record = record;
        // The cast throws InvalidCastException if the content is not a MAUI View.
        RecordContentHost.Content = (MauiControls.View)content;
        content.EditModeChanged += OnContentEditModeChanged;
        content.CloseRequested += OnContentCloseRequested;
        _document = content.FormViewModel as DocumentDetailViewModel;
        if (_document != null)
            _document.PropertyChanged += OnDocumentPropertyChanged;
        content.OnPaneAppearing();
        // ApplyMode runs last so that content already in edit mode gets its card built from the
        // record and form view model assigned above.
        ApplyMode();
    }

    public void ReturnToViewMode() => _content?.ReturnToViewMode();

    public void FlushPendingInput()
    {
        // While an edit card is shown it owns the pending input; otherwise the content flushes its
        // own.
        if (_editCard != null)
            _editCard.FlushPendingInput();
        else
            _content?.FlushPendingInput();
    }

    public void FocusFirstEditField()
    {
        var card = _editCard;
        // Without an edit card there is nothing to focus.
        if (card is null) return;
        // Focus after a short delay, and only if the card has not been replaced meanwhile.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () =>
        {
            // The captured card is compared with the current one, so a card removed or replaced
            // during the 100 ms delay is not focused.
            if (ReferenceEquals(card, _editCard)) card.FocusFirstField();
        });
    }

    private void DetachContent()
    {
        RemoveEditCard();
        if (_content == null) return;
        _content.EditModeChanged -= OnContentEditModeChanged;
        _content.CloseRequested -= OnContentCloseRequested;
        if (_document != null)
        {
            _document.PropertyChanged -= OnDocumentPropertyChanged;
            _document = null;
        }
        _content.OnPaneDisappearing();
        _content = null;
        _record = null;
        RecordContentHost.Content = null;
        RecordContentHost.BindingContext = null;
    }

    private void OnContentEditModeChanged(object? sender, EventArgs e) => ApplyMode();

    /// <summary>
    /// An empty or null PropertyName means every property may have changed, so it passes the filter
    /// as well.
    /// </summary>
    private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Keep the right-pane background aligned with the embedded view-mode card.
        if (!string.IsNullOrEmpty(e.PropertyName)
            && e.PropertyName != nameof(DocumentDetailViewModel.IsTextModeVisible)
            && e.PropertyName != nameof(DocumentDetailViewModel.ShowDetails)
            && e.PropertyName != nameof(DocumentDetailViewModel.Item))
            return;
        // PropertyChanged can be raised off the UI thread, so the color update is marshaled when
        // the dispatcher requires it.
        if (Dispatcher.IsDispatchRequired) Dispatcher.Dispatch(UpdateViewBackground);
        else UpdateViewBackground();
    }

    /// <summary>Refreshes Border only; never touches ContentView.Content / cards.</summary>
    private void UpdateViewBackground()
    {
        // The view card is hidden while editing, and ApplyMode recolors it when view mode returns.
        if (_editCard != null) return;
        var bg = ResolveViewBackground();
        if (!Equals(ViewCard.BackgroundColor, bg))
            ViewCard.BackgroundColor = bg;
    }

    /// <summary>
    /// The content's animate flag is dropped; subscribers receive only EventArgs.Empty.
    /// </summary>
    private void OnContentCloseRequested(object? sender, bool animate) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void ApplyMode()
    {
        if (_content?.IsEditMode == true)
            EnsureEditCard();
        else
            RemoveEditCard();

        // If EnsureEditCard built no card, the view card stays visible even though the content is
        // in edit mode.
        var edit = _editCard != null;
        ViewCard.IsVisible = !edit;
        EditCardHost.IsVisible = edit;
        ViewCard.BackgroundColor = ResolveViewBackground();
        LayoutInvalidated?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureEditCard()
    {
        // Repeated calls keep the existing card; a missing content or record, or a record type
        // that cannot be resolved, builds nothing.
        if (_editCard != null || _content == null || _record == null) return;
        var recordType = RecordTypeMapping.Resolve(_record);
        if (recordType is not { } type) return;
        var state = ResolveFormState(_content.FormViewModel);
        // Without a selected category the header gets an empty name and color 0.
        var nav = AdaptiveSessionState.Current.SelectedCategory;
        state?.InitializeHeader(_record.Text, false,
            nav?.Name ?? string.Empty, nav?.ColorRGB ?? 0);
        var card = new InlineRecordFormCard { Host = _content.Host };
        card.Bind(type, _content.FormViewModel);
        card.SizeChanged += OnEditCardSizeChanged;
        _editCard = card;
        EditCardHost.Content = card;
        // Metrics are applied right away, when Width may still be 0 and the fallback width is
        // used.
        ApplyEditCardMetrics();
    }

    private void RemoveEditCard()
    {
        if (_editCard == null) return;
        // Unsubscribing keeps a discarded card's later size changes from reaching
        // ApplyEditCardMetrics.
        _editCard.SizeChanged -= OnEditCardSizeChanged;
        _editCard = null;
        EditCardHost.Content = null;
    }

    private MauiColors.Color? ResolveViewBackground()
    {
        try
        {
            // Only item, credit-card and text-mode document view models supply a color; a null
            // item color or any other view model falls through to the app resource.
            var c = _content?.FormViewModel switch
            {
                ItemDetailViewModel i => i.Item?.ColorRGB,
                CreditCardDetailViewModel i => i.Item?.ColorRGB,
                DocumentDetailViewModel i when i.IsTextModeVisible => i.Item?.ColorRGB,
                _ => null as uint?,
            };
            if (c.HasValue) return MauiColors.Color.FromUint(c.Value);
        }
        catch (NotSupportedException) { }
        if (MauiControls.Application.Current?.Resources.TryGetValue("StandartBackgroundColor", out var bg) == true
            && bg is MauiColors.Color color)
            return color;
        // Null when the resource is missing or not a Color.
        return null;
    }

    private static RecordFormState? ResolveFormState(IFormViewModel? vm) => vm switch
    {
        ItemDetailViewModel i => i.Form,
        CreditCardDetailViewModel i => i.Form,
        DocumentDetailViewModel i => i.Form,
        DiscountCardDetailViewModel i => i.Form,
        _ => null,
    };

    private void OnEditCardSizeChanged(object? sender, EventArgs e) => ApplyEditCardMetrics();

    private void ApplyEditCardMetrics()
    {
        if (_editCard == null) return;
        // Width can be 0 during the first measure after the host becomes visible.
        // Prefer the card, then the pane; fall back only before any platform
        // measure has completed.
        var w = _editCard.Width > 0 ? _editCard.Width
              : Width > 0 ? Width
              : 760.0;
        var layout = AdaptiveLayoutService.Current.CurrentLayout;
        var metrics = FormMetricsDecision.Resolve(
            FormKind.EditRecord, FormHostKind.RecordPane,
            layout.Panes, layout.IsCompact,
            MauiDevices.DeviceInfo.Platform == MauiDevices.DevicePlatform.Android, w);
        _editCard.ApplyMetrics(metrics);
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // An open inline form decides how the close proceeds.
        if (InlineFormCoordinator.Current.IsOpen)
        {
            await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CloseButton);
            return;
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCloseButtonLoaded(object? sender, EventArgs e)
    {
        if (sender is MauiControls.Button button)
            SetNativeAutomationName(button, AppResource.RecordPaneClose);
    }

    private static void SetNativeAutomationName(MauiControls.Button button, string name)
    {
        // The name is set only when the platform view is a Microsoft.UI.Xaml Button; otherwise
        // nothing happens.
        if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button nativeButton)
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(nativeButton, name);
    }

    public void OnPaneAppearing() { /* content already active after ShowContent */ }

    /// <summary>
    /// After this the pane is empty until ShowContent is called again.
    /// </summary>
    public void OnPaneDisappearing() => DetachContent();
}
