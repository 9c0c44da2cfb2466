/*
 * Shows the list of TOTP rows and turns row gestures into reveal, copy, delete, edit and details
 * actions, and hosts a details side panel next to or over the list. On a wide layout, details and
 * edit are raised as events for the owner to show in the side panel; on a compact layout, the pane
 * pushes a details page or opens an inline form itself. The swipe handlers share _isSwipeActive,
 * _swipeOffset and _swipedRow to tell a tap from a swipe and to tint the delete items. The side
 * panel methods share mode, hiding and holds-form flags that decide where the panel sits and which
 * controls are dimmed. Moving focus from code opens a short window in which focus-driven selection
 * is ignored.
 */
using jalsaTix.Resources;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.ItemViews;
using jalsaTix.Windows;
using System.Collections.ObjectModel;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using Microsoft.Maui.Layouts;
using jalsaTix.Services.Layout;

namespace jalsaTix.Views.Panes;

public partial class TotpPaneView : ContentView, IPaneView
{
	/// <summary>
	/// When a swipe ends closed and its last offset is below this in magnitude, it counts as a tap:
	/// an offset of -4 expands or copies, while an offset of 30 does nothing.
	/// </summary>
	private readonly double _swipeMin = 10;
	/// <summary>
	/// True from SwipeStarted to SwipeEnded, so OnCompactRowTapped ignores taps raised while a
	/// swipe is in progress.
	/// </summary>
	private bool _isSwipeActive = false;
	private double _swipeOffset = 0;
	/// <summary>
	/// The row whose swipe view last ended open; it is cleared when a swipe ends closed.
	/// </summary>
	private TotpRowViewModel? _swipedRow = null;
	#region Focus select suppression
	/// <summary>
	/// A deadline on the Environment.TickCount64 millisecond clock; until it passes,
	/// OnRowFocusedSelect raises nothing.
	/// </summary>
	private long m_suppressFocusSelectUntil;
	private const int ProgrammaticFocusSuppressMs = 600;
	
	public event EventHandler<TotpRowActionEventArgs>? RowSelectRequested;
	public event EventHandler<TotpRowActionEventArgs>? RowDetailsRequested;
	public event EventHandler<TotpRowActionEventArgs>? RowEditRequested;
	
	/// <summary>
	/// This async void handler cannot let exceptions escape, so it relies on HandleRowActionAsync
	/// catching them.
	/// </summary>
	private async void OnRowActionRequested(object? sender, TotpRowActionEventArgs e)
	{
		await HandleRowActionAsync(e.Row, e.Action, e.Source);
	}

	private bool IsFocusSelectSuppressed
		=> Environment.TickCount64 < m_suppressFocusSelectUntil;

	private void SuppressFocusSelect()
		=> m_suppressFocusSelectUntil = Environment.TickCount64 + ProgrammaticFocusSuppressMs;

	/// <summary>
	/// Raises RowSelectRequested when a row gains focus, but only if the details-follow-selection
	/// setting is on and no focus move from code is pending. It returns quietly when there is no
	/// bound view model.
	/// </summary>
	private void OnRowFocusedSelect(object? sender, TotpRowActionEventArgs e)
	{
		if (IsFocusSelectSuppressed) { return; }
		if (BindingContext is not TOTPPageViewModel viewModel) { return; }
		if (!viewModel.RowPresentation.DetailsFollowSelection) { return; }
		RowSelectRequested?.Invoke(this, e);
	}
	#endregion
	/// <summary>
	/// The single dispatcher for row actions, used by row events and the test seam. An exception
	/// from any action is caught and shown through CopyNotifier with the exception type name, so
	/// callers never see it. Actions not listed here do nothing, and ExportQr is skipped when there
	/// is no Host.
	/// </summary>
	private async Task HandleRowActionAsync(TotpRowViewModel row, ItemAction action, VisualElement source)
	{
		try
		{
			switch (action)
			{
				case ItemAction.Open:
					await HandleRowInvokedAsync(row, source);
					break;
				case ItemAction.CopyTotp:
					await TotpCopyService.CopyAsync(row);
					break;
				case ItemAction.Details:
					await ShowDetailsAsync(row, source);
					break;
				case ItemAction.Delete:
					await DeleteRowAsync(row);
					break;
				case ItemAction.Edit:
					await EditRowAsync(row, source);
					break;
				case ItemAction.ExportQr:
					if (Host is not null)
					{
						await TotpExportService.ExportAsync(Host, row, source);
					}

					break;
			}
		}
		catch (Exception exception)
		{
			CopyNotifier.Show(
				string.Format(AppResource.TOTPCopyFailedMessage, exception.GetType().Name));
		}
	}

	private async Task HandleRowInvokedAsync(
		TotpRowViewModel row, VisualElement source)
	{
		// SelectAndRevealOrHide raises selection before toggling the code. Any tap action not
		// handled here does nothing.
		switch (ViewModel.RowPresentation.TapAction)
		{
			case TotpRowTapAction.SelectAndRevealOrHide:
				RowSelectRequested?.Invoke(
					this, new TotpRowActionEventArgs(row, ItemAction.Open, source));
				await RevealOrHideAsync(row);
				break;
			case TotpRowTapAction.RevealOrHide:
				await RevealOrHideAsync(row);
				break;
			case TotpRowTapAction.ExpandThenCopy:
				await ExpandOrCopyAsync(row);
				break;
		}
	}

	/// <summary>
	/// On a wide layout, the owner is asked to show the edit form through RowEditRequested. On a
	/// compact layout, the inline edit form opens only when Host implements IFormPresenter;
	/// otherwise nothing happens.
	/// </summary>
	private async Task EditRowAsync(TotpRowViewModel row, VisualElement source)
	{
		if (m_isWideLayout)
		{
			RowEditRequested?.Invoke(this, new TotpRowActionEventArgs(row, ItemAction.Edit, source));
			return;
		}
		if (Host is IFormPresenter formPresenter)
		{
			await InlineFormCoordinator.Current.RequestOpenAsync(
				new FormOpenRequest(
					Kind: FormKind.EditRecord,
					RecordType: RecordType.Totp,
					Section: null,
					Record: row.Item,
					Origin: FormOrigin.RecordMenuEdit,
					Presenter: formPresenter,
					Host: Host));
		}
	}

	/// <summary>
	/// On a compact layout, a TotpDetailsPage is pushed on the host's navigation stack, and nothing
	/// happens if there is none. On a wide layout, RowDetailsRequested is raised for the owner's
	/// side panel.
	/// </summary>
	private async Task ShowDetailsAsync(
    TotpRowViewModel row,
    VisualElement source)
	{
		if (!m_isWideLayout)
		{
			INavigation? navigation = Host?.Navigation;
			if (navigation is not null)
			{
				await navigation.PushAsync(new TotpDetailsPage(row));
			}
		}
		else
		{
			// Wide panel
			RowDetailsRequested?.Invoke(this, new TotpRowActionEventArgs(row, ItemAction.Details, source));
		}
	}
	
	#region Compact tap
	/// <summary>
	/// Taps arriving during a swipe are dropped, because SwipeView_SwipeEnded decides what a short
	/// swipe means.
	/// </summary>
	private async void OnCompactRowTapped(object? sender, TotpRowViewModel row)
	{
		if (_isSwipeActive) { return; }
		await ExpandOrCopyAsync(row);
	}
	
	/// <summary>
	/// A tap on a hidden row hides every other code, expands this row and scrolls it into view. A
	/// tap on a row that is already revealed copies its code. Together these keep at most one code
	/// shown.
	/// </summary>
	private async Task  ExpandOrCopyAsync(TotpRowViewModel row)
	{
		if (!row.IsRevealed)
		{
			ViewModel.HideAllCodes();
			row.Expand();
			TotpCollectionView.ScrollTo(row, position: ScrollToPosition.MakeVisible, animate: true);
		}
		else
		{
			await TotpCopyService.CopyAsync(row);
		}
	}
	
	/// <summary>
	/// Revealing hides the other codes, reveals this one at the skew-corrected clock time and
	/// copies it at once. Hiding copies nothing.
	/// </summary>
	private async Task RevealOrHideAsync(TotpRowViewModel row)
	{
		if (row.IsRevealed)
		{
			row.Hide();
		}
		else
		{
			ViewModel.HideAllCodes();
			row.Reveal(TotpClock.Current.CorrectedUtcNow);
			await TotpCopyService.CopyAsync(row);
		}
	}
	#endregion 
	
	#region Swipe handlers
	private void SwipeView_SwipeStarted(object? sender, SwipeStartedEventArgs swipeEvent)
	{
		_isSwipeActive = true;
		// The offset is reset so that a value left from the previous swipe cannot count for this
		// one.
		_swipeOffset = 0;
	}

	/// <summary>
	/// An open end records the row, paints the swiped items in the full delete colour and vibrates.
	/// A closed end with a small offset is handled as a tap.
	/// </summary>
	private async void SwipeView_SwipeEnded(object? sender, SwipeEndedEventArgs swipeEvent)
	{
		var swipeView = sender as SwipeView;
		var row = (swipeView?.BindingContext as TotpRowViewModel);
		if (swipeEvent.IsOpen)
		{
			_swipedRow = row;
			if (swipeView is not null)
			{
				SetSwipeItemViewColor(swipeView, swipeEvent.SwipeDirection);
				BaseViewModel.SafeVibrate(null);
			}
			
			// Only a left open swipe starts the delete confirmation; any other open direction only
			// tints and vibrates.
			if (swipeEvent.SwipeDirection == SwipeDirection.Left && _swipedRow is not null)
			{
				try
				{
					await DeleteRowAsync(_swipedRow);
				}
				catch (Exception exception)
				{
					CopyNotifier.Show(
						string.Format(AppResource.TOTPCopyFailedMessage, exception.GetType().Name));
				}
			}
		}
		else if (Math.Abs(_swipeOffset) < _swipeMin && row is not null)
		{
			try
			{
				await  ExpandOrCopyAsync(row);
			}
			catch (Exception exception)
			{
				CopyNotifier.Show(
					string.Format(AppResource.TOTPCopyFailedMessage, exception.GetType().Name));
			}
		}
		if (!swipeEvent.IsOpen)
		{
			_swipedRow = null;
		}
		_isSwipeActive = false;
	}
	/// <summary>
	/// Stores the current offset and fades the delete colour in as the swipe goes on. The full
	/// colour is reached at 100 for left swipes and at 200 for every other direction. For example,
	/// a left offset of -50 gives a factor of 0.5, and -150 gives 1.5, which InterpolateColor
	/// clamps to 1.
	/// </summary>
	private void SwipeView_SwipeChanging(object? sender, SwipeChangingEventArgs swipeEvent)
	{
		var swipeView = sender as SwipeView;
		if (swipeView == null)
		{
			return;
		}
		_swipeOffset = swipeEvent.Offset;
		int swipeMaximum = swipeEvent.SwipeDirection switch
		{
			SwipeDirection.Left => 100,
			SwipeDirection.Right => 200,
			_ => 200,
		};
		SetSwipeItemViewColor(
			swipeView,
			(float)Math.Abs(swipeEvent.Offset / swipeMaximum),
			swipeEvent.SwipeDirection);
	}
	/// <summary>
	/// Scales all four channels, alpha included, by the factor clamped to 0–1. A factor of 0 gives
	/// transparent black, and 1 leaves the colour unchanged.
	/// </summary>
	private static Color InterpolateColor(Color color, float factor)
	{
		factor = Math.Clamp(factor, 0f, 1f);
		return new Color(
			color.Red * factor,
			color.Green * factor,
			color.Blue * factor,
			color.Alpha * factor
		);
	}

	/// <summary>
	/// Looks up the SwipeDelete application resource; with no current application, the initial
	/// black value is returned.
	/// </summary>
	private static Color ResolveSwipeDeleteColor()
	{
		object color = Colors.Black;
		Application.Current?.Resources.TryGetValue("SwipeDelete", out color);
		return (Color)color;
	}

	private static void SetSwipeItemViewColor(
		SwipeView swipeView, float factor, SwipeDirection direction)
	{
		// A left swipe tints LeftItems and every other direction tints RightItems. Only
		// SwipeItemView items whose content is a Border are painted.
		var items = direction == SwipeDirection.Left ? swipeView.LeftItems : swipeView.RightItems;
		if (items is null)
		{
			return;
		}

		Color deleteColor = ResolveSwipeDeleteColor();
		foreach (Microsoft.Maui.Controls.ISwipeItem item in items)
		{
			if (item is SwipeItemView swipeItem && swipeItem.Content is Border border)
			{
				border.BackgroundColor = InterpolateColor(deleteColor, factor);
			}
		}
	}

	/// <summary>
	/// Paints the full delete colour with no fade; it is used once a swipe has ended open.
	/// </summary>
	private static void SetSwipeItemViewColor(SwipeView swipeView, SwipeDirection direction)
	{
		var items = direction == SwipeDirection.Left ? swipeView.LeftItems : swipeView.RightItems;
		if (items is null)
		{
			return;
		}

		Color deleteColor = ResolveSwipeDeleteColor();
		foreach (Microsoft.Maui.Controls.ISwipeItem item in items)
		{
			if (item is SwipeItemView swipeItem && swipeItem.Content is Border border)
			{
				border.BackgroundColor = deleteColor;
			}
		}
	}
	#endregion
	
	#region Action handlers (Wide panel)
	/// <summary>
	/// The neighbour is found before deleting, because the row is gone after the reload. The method
	/// returns without any effect when there is no Host or when the user declines. On a wide
	/// layout, focus on the neighbour is queued through the dispatcher so it runs after the list
	/// has refreshed.
	/// </summary>
	private async Task DeleteRowAsync(TotpRowViewModel row)
	{
		if (Host is null)
		{
			return;
		}
		string? neighborGuid = ResolveNeighborGuid(row);
		bool deleted = await TotpDeleteFlow.ConfirmAndDeleteAsync(Host, row);
		if (!deleted)
		{
			return;
		}
		await ViewModel.LoadItemsAsync();
		if (m_isWideLayout && neighborGuid is not null)
		{
			Dispatcher.Dispatch(() => FocusRow(neighborGuid));
		}
	}
	
	public Task DeleteRowFromPanelAsync(TotpRowViewModel row)
		=> DeleteRowAsync(row);
	
	/// <summary>
	/// Suppression is set before focusing, so the row that gains focus does not raise selection
	/// again.
	/// </summary>
	public void RestoreFocus(VisualElement? target)
	{
		if (target is null) { return; }
		SuppressFocusSelect();
		target.Focus();
	}

	/// <summary>
	/// Prefers the next row, then the previous one. It returns null when the row is not in the list
	/// or is the only row. With rows [A, B, C], deleting C gives B and deleting A gives B.
	/// </summary>
	private string? ResolveNeighborGuid(TotpRowViewModel row)
	{
		ObservableCollection<TotpRowViewModel> items = ViewModel.TotpItems;
		int index = items.IndexOf(row);
		if (index < 0)
		{
			return null;
		}
		if (index + 1 < items.Count)
		{
			return items[index + 1].Guid;
		}
		return index > 0 ? items[index - 1].Guid : null;
	}

	/// <summary>
	/// Works only on a wide layout. If the row's view cannot be focused yet, the list scrolls to
	/// the row without animation and tries again after 150 ms, renewing the suppression window
	/// before the retry.
	/// </summary>
	public void FocusRow(string guid)
	{
		if (!m_isWideLayout)
		{
			return;
		}
		SuppressFocusSelect();
		if (TotpRowWideView.TryFocusRow(guid))
		{
			return;
		}
		TotpRowViewModel? row = ViewModel.TotpItems.FirstOrDefault(r => r.Guid == guid);
		if (row is null)
		{
			return;
		}
		TotpCollectionView.ScrollTo(row, position: ScrollToPosition.MakeVisible, animate: false);
		Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), () =>
			{
				SuppressFocusSelect();
				TotpRowWideView.TryFocusRow(guid);
			});
	}
	#endregion
	#region Test automation seams

	/// <summary>
	/// Returns null for a position outside the list or when no view model is bound.
	/// </summary>
	internal TotpRowViewModel? RowAt(int position)
	{
		if (BindingContext is not TOTPPageViewModel viewModel)
		{
			return null;
		}
		if (position < 0 || position >= viewModel.TotpItems.Count)
		{
			return null;
		}
		return viewModel.TotpItems[position];
	}

	internal Task ExecuteMenuActionAsync(TotpRowViewModel row, ItemAction action)
		=> HandleRowActionAsync(row, action, this);

	#endregion

	#region Side panel delegation

	/// <summary>
	/// Null means the panel is hidden or no placement has been resolved yet; CurrentSidePanelMode
	/// then reports Overlay.
	/// </summary>
	private ItemDataLib.Layout.SidePanelMode? m_sidePanelMode;
	/// <summary>
	/// True from the start of the hide animation until its callback runs. A show in between clears
	/// it, so the callback leaves the panel visible.
	/// </summary>
	private bool m_sidePanelHiding;
	/// <summary>
	/// True while the panel holds a form; when docked, only this case dims the list controls.
	/// </summary>
	private bool m_sidePanelHoldsForm;

	public ItemDataLib.Layout.SidePanelMode CurrentSidePanelMode =>
		m_sidePanelMode ?? ItemDataLib.Layout.SidePanelMode.Overlay;
	
	public bool IsSidePanelVisible => DetailsSidePanel.IsVisible;
	public event EventHandler? SidePanelModeChanged;
	public event EventHandler? DetailsSidePanelBackRequested;
	public event EventHandler? DetailsSidePanelCloseRequested;
	public event EventHandler? DetailsSidePanelEditRequested;
	public event EventHandler? DetailsSidePanelMoreRequested;

	public Button? SidePanelMoreAnchor => DetailsSidePanel.MoreAnchor;

	internal void FocusSidePanelEdit() => DetailsSidePanel.FocusEdit();

	public void ShowSidePanel(View content, TotpRowViewModel row)
	{
		ArgumentNullException.ThrowIfNull(content);
		ArgumentNullException.ThrowIfNull(row);
		// This is computed before the flag reset, so the show animation plays both when the panel
		// is hidden and when it is in the middle of hiding.
		bool wasHidden = !DetailsSidePanel.IsVisible || m_sidePanelHiding;
		m_sidePanelHiding = false;
		m_sidePanelHoldsForm = false;
		DetailsSidePanel.UiPrefix = "TotpPanel";
		DetailsSidePanel.ShowHeader = true;
		DetailsSidePanel.LeadingContent = new ServiceBadgeView
		{
			BadgeSize = 44,
			Issuer = row.Issuer,
			IconSource = row.TypeItem
		};
		DetailsSidePanel.Title = row.Issuer;
		DetailsSidePanel.Subtitle = row.Account;
		DetailsSidePanel.ShowEdit = false;
		DetailsSidePanel.ShowMore = true;
		DetailsSidePanel.Body = content;
		DetailsSidePanel.IsVisible = true;
		RecalculateSidePanelMode();
		UpdateListDimming();
		// Placement is worked out again after the queued dispatch, when layout may have updated
		// RootGrid.Width.
		Dispatcher.Dispatch(RecalculateSidePanelMode);
		if (wasHidden)
		{
			DetailsSidePanel.PlayShowAnimation();
		}
	}

	/// <summary>
	/// Works like ShowSidePanel but without the header. It marks the panel as holding a form, so a
	/// docked panel dims the search bar, list and time row.
	/// </summary>
	public void ShowSidePanelForm(View form)
	{
		ArgumentNullException.ThrowIfNull(form);
		bool wasHidden = !DetailsSidePanel.IsVisible || m_sidePanelHiding;
		m_sidePanelHiding = false;
		m_sidePanelHoldsForm = true;
		DetailsSidePanel.UiPrefix = "TotpPanel";
		DetailsSidePanel.ShowHeader = false;
		DetailsSidePanel.Body = form;
		DetailsSidePanel.IsVisible = true;
		RecalculateSidePanelMode();
		UpdateListDimming();
		Dispatcher.Dispatch(RecalculateSidePanelMode);
		if (wasHidden)
		{
			DetailsSidePanel.PlayShowAnimation();
		}
	}

	public void HideSidePanel()
	{
		if (!DetailsSidePanel.IsVisible)
		{
			return;
		}
		// Clearing the mode makes the next show resolve its placement again, because
		// RecalculateSidePanelMode applies any mode that differs from null.
		m_sidePanelMode = null;
		m_sidePanelHiding = true;
		m_sidePanelHoldsForm = false;
		SetListDimmed(false);
		SetFormDimmed(false);
		DetailsSidePanel.PlayHideAnimation(() =>
		{
			// A show started during the animation has cleared the hiding flag, so the panel is
			// left as it is.
			if (!m_sidePanelHiding)
			{
				return;
			}
			DetailsSidePanel.IsVisible = false;
			DetailsSidePanel.Body = null;
			DetailsSidePanel.LeadingContent = null;
			DetailsSidePanel.ShowHeader = true;
			m_sidePanelHiding = false;
			SetListDimmed(false);
			SetFormDimmed(false);
		});
	}

	/// <summary>
	/// Fades the whole content grid to 0.45 opacity, disables it, blocks its input and removes it
	/// from the accessibility tree.
	/// </summary>
	private void SetListDimmed(bool dimmed)
{
	ContentGrid.Opacity = dimmed ? 0.45 : 1;
	ContentGrid.IsEnabled = !dimmed;
	ContentGrid.InputTransparent = dimmed;
	AutomationProperties.SetIsInAccessibleTree(ContentGrid, !dimmed);
}

	/// <summary>
	/// Dims only the search bar, the list and the compact time-sync row, leaving the rest of the
	/// content grid usable.
	/// </summary>
	private void SetFormDimmed(bool dimmed)
	{
		foreach (VisualElement element in new VisualElement[]
					 { SearchBarTotp, TotpCollectionView, TimeSyncIndicatorCompactRow })
		{
			element.Opacity = dimmed ? 0.45 : 1;
			element.IsEnabled = !dimmed;
			element.InputTransparent = dimmed;
			AutomationProperties.SetIsInAccessibleTree(element, !dimmed);
		}
	}

	/// <summary>
	/// A panel shown in Overlay mode dims the whole content grid. A docked panel holding a form
	/// dims only the list controls. A docked panel showing details dims nothing.
	/// </summary>
	private void UpdateListDimming()
	{
		bool panelShown = DetailsSidePanel.IsVisible && !m_sidePanelHiding;
		bool overlay = panelShown && m_sidePanelMode == ItemDataLib.Layout.SidePanelMode.Overlay;
		SetListDimmed(overlay);
		SetFormDimmed(!overlay && panelShown && m_sidePanelHoldsForm);
	}

	/// <summary>
	/// Skips the work when the panel is hidden or hiding, and when the resolved mode equals the
	/// current one. Docked places the panel in column 1 at 421 wide, aligned to the end; any other
	/// mode spans both columns and fills them.
	/// </summary>
	private void RecalculateSidePanelMode()
	{
		if (!DetailsSidePanel.IsVisible || m_sidePanelHiding)
		{
			return;
		}
		ItemDataLib.Layout.SidePanelMode next = SidePanelPlacementDecision.Resolve(
			SidePanelHostKind.Totp, m_currentPanes, RootGrid.Width, m_sidePanelMode);
		if (next == m_sidePanelMode)
		{
			return;
		}
		m_sidePanelMode = next;
		DetailsSidePanel.Mode = next;
		if (next == ItemDataLib.Layout.SidePanelMode.Docked)
		{
			Grid.SetColumn(DetailsSidePanel, 1);
			Grid.SetColumnSpan(DetailsSidePanel, 1);
			DetailsSidePanel.WidthRequest = 421;
			DetailsSidePanel.HorizontalOptions = LayoutOptions.End;
		}
		else
		{
			Grid.SetColumn(DetailsSidePanel, 0);
			Grid.SetColumnSpan(DetailsSidePanel, 2);
			DetailsSidePanel.WidthRequest = -1;
			DetailsSidePanel.HorizontalOptions = LayoutOptions.Fill;
		}
		DetailsSidePanel.InvalidateMeasure();
		ContentGrid.InvalidateMeasure();
		UpdateListDimming();
		SidePanelModeChanged?.Invoke(this, EventArgs.Empty);
	}
	#endregion
	
	public Page? Host { get; set; }

	/// <summary>
	/// The cast throws if BindingContext is not a TOTPPageViewModel, so callers of this property
	/// need the binding already set.
	/// </summary>
	private TOTPPageViewModel ViewModel => (TOTPPageViewModel)BindingContext;

	public event EventHandler? AddTotpRequested;

	public event EventHandler<CodeImageDropEventArgs>? CodeImageDropped;

	public event EventHandler<string>? CodeImageDropRejected;

	/// <summary>
	/// Attaches at most once and only on a wide layout. The vault lock is checked when a drop
	/// happens, and accepted bytes or a described rejection are passed on as events.
	/// </summary>
	private void AttachPlatformDrop()
	{
		if (m_windowsFileDropAttached || !m_isWideLayout) { return; }
		m_windowsFileDropAttached = true;
		WindowsFileDropService.Attach(
			RootGrid,
			DropTargetKind.CodeImage,
			isVaultUnlocked: () => !VaultLockService.IsLocked,
			onAccepted: content =>
			{
				RaiseCodeImageDropped(content.Content);
				return Task.CompletedTask;
			},
			onRejected: verdict => RaiseCodeImageDropRejected(
				WindowsFileDropService.DescribeRejection(verdict)));
	}

	private void RaiseCodeImageDropped(byte[] image)
	{
		CodeImageDropped?.Invoke(this, new CodeImageDropEventArgs(image));
	}

	private void RaiseCodeImageDropRejected(string message)
	{
		CodeImageDropRejected?.Invoke(this, message);
	}
	/// <summary>
	/// The layout is read once at construction; later layout changes do not alter this instance.
	/// </summary>
	private readonly bool m_isWideLayout = !AdaptiveLayoutService.Current.CurrentLayout.IsCompact;
	private ContentPaneCount m_currentPanes = ContentPaneCount.Single;
	private const double WideContentMaxWidth = 700;
	private const double WideRowSpacing = 8;
	private bool m_windowsFileDropAttached;
	/// <summary>
	/// Forwards the side panel's four requests as this pane's events and shows either the pane
	/// header or the compact time-sync row, depending on layout. On a wide layout it also applies
	/// the wide geometry and tracks size changes.
	/// </summary>
	public TotpPaneView()
	{
		InitializeComponent();
		LoadRowTemplates();
		DetailsSidePanel.BackRequested += (_, _) => DetailsSidePanelBackRequested?.Invoke(this, EventArgs.Empty);
		DetailsSidePanel.CloseRequested += (_, _) => DetailsSidePanelCloseRequested?.Invoke(this, EventArgs.Empty);
		DetailsSidePanel.EditRequested += (_, _) => DetailsSidePanelEditRequested?.Invoke(this, EventArgs.Empty);
		DetailsSidePanel.MoreRequested += (_, _) => DetailsSidePanelMoreRequested?.Invoke(this, EventArgs.Empty);
		PaneHeaderRow.IsVisible = m_isWideLayout;
		TimeSyncIndicatorCompactRow.IsVisible = !m_isWideLayout;
		
		if (m_isWideLayout)
		{
			ApplyWideLayoutGeometry();
			RootGrid.SizeChanged += OnTotpPaneSizeChanged;
		}
		AttachPlatformDrop();
	}

	/// <summary>
	/// Works only on a wide layout with a current application. It switches the add button between
	/// the active style and the plain button style; `as` yields null if the resource is not a
	/// Style.
	/// </summary>
	internal void SetAddActive(bool active)
	{
		if (!m_isWideLayout || Application.Current is null)
		{
			return;
		}
		Style style = Application.Current.Resources[active ? "AddRecordButtonActiveStyle" : "ButtonStyle"] as Style;
		AddButton.Style = style;
	}
	
	internal void FocusAddButton()
	{
		AddButton.Focus();
	}

	internal Button AddButtonAnchor => AddButton;

	internal void ClearSearchQuery()
	{
		SearchBarTotp.Text = string.Empty;
	}

}
