using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView, IPaneView
{
	/// <summary>Закрывает открытый под записью блок, не сбрасывая перенесённый борд и не меняя флаг бокового режима.</summary>
	internal void HideRecordDetail()
	{
		// The fields are cleared before hiding so a scroll still queued on the dispatcher sees the
		// entry gone and does nothing.
		_detailAnchor = null;
		_detailView = null;
		_detailEntry = null;
		_detailProjection?.Hide();
		ClearRecordSlot();
		// The side panel is hidden only when it holds the record detail; a form shown there is
		// left alone.
		if (m_sidePanelHoldsRecordDetail)
			HideSidePanel();

	}

	/// <summary>
	/// После перемонтирования списка (например, смена VisualState при возврате из боковой панели)
	/// возвращает блок на прежнее место, не анимируя и не прокручивая.
	/// </summary>
	private void ReapplyRecordDetail()
	{
		// Both the view and the anchor are required; after HideRecordDetail there is nothing to
		// reapply.
		if (_detailView != null && _detailAnchor != null)
			PlaceRecordDetail(scrollIntoView: false);
	}

	/// <summary>Открывает блок под записью в списке либо боковой панелью.</summary>
	/// <param name="scrollIntoView">
	/// Нужна ли прокрутка к блоку. Надёжно только в режиме списка; в колонках решает владелец.
	/// </param>
	private void PlaceRecordDetail(bool scrollIntoView)
	{
		if (_detailView == null || _detailAnchor == null)
			return;

		// In wide grid layout a document's detail goes to the side panel instead of under its row;
		// the slot and the projection are emptied first so the same view is never shown twice.
		if (ItemsListView.ItemsLayout is GridItemsLayout
			&& _detailAnchor is DocumentItem
			&& m_isWideLayout)
		{
			_detailEntry = null;
			_detailProjection?.Hide();
			ClearRecordSlot();
			ShowRecordDetailInSidePanel(_detailView);
			return;
		}

		if (ItemsListView.ItemsLayout is GridItemsLayout)
		{
			_detailEntry = null;
			_detailProjection?.Hide();
			// A view can have only one parent, so the detail is detached from wherever it sits
			// before it becomes the slot content.
			RecordDetailEntry.DetachFromParent(_detailView, RecordSlot);
			RecordSlot.Content = _detailView;
			UpdateFormSlotMaxHeight();
			RecordSlotScroll.IsVisible = true;
			return;
		}

		// List mode uses the in-list projection, so the grid slot and a side panel still holding
		// the detail are released first.
		ClearRecordSlot();
		if (m_sidePanelHoldsRecordDetail)
			HideSidePanel();
		// Without a projection there is nowhere to insert the entry; the detail view and anchor
		// stay set so a later reapply can place it.
		if (_detailProjection == null)
			return;

		// A new entry object is created on each placement; the deferred scroll compares against it
		// by reference to detect a stale request.
		_detailEntry = new RecordDetailEntry(_detailView);
		_detailProjection.ShowAfter(_detailAnchor.GUID, _detailEntry);

		if (scrollIntoView)
			ScrollDetailIntoView(_detailEntry);
	}

	/// <summary>
	/// Прокручивает список так, чтобы блок стал виден.
	/// Хост не центрирует: блок может быть длиннее и не влезть целиком.
	/// </summary>
	private void ScrollDetailIntoView(RecordDetailEntry entry)
	{
		// Вкладка могла быть свёрнута, пока лэйаут ещё не выполнился.
		if (_detailProjection == null || !_detailProjection.IsDetailInserted)
			return;

		// WinUI scrolls without animation; other platforms animate the scroll into view.
		bool animate = DeviceInfo.Current.Platform != DevicePlatform.WinUI;

		// The scroll is deferred to the next dispatcher turn so the inserted entry has been laid
		// out before ScrollTo looks for it.
		Dispatcher.Dispatch(() =>
		{
			// Если за это время блок закрыли или перенесли, прокручивать незачем.
			if (!ReferenceEquals(entry, _detailEntry))
				return;
			// MakeVisible, not Center: a block taller than the viewport would otherwise have its
			// top cut off.
			ItemsListView.ScrollTo(entry, null, ScrollToPosition.MakeVisible, animate);
		});
	}

	private void ClearRecordSlot()
	{
		// Skips redundant property sets when the slot is already empty and hidden.
		if (RecordSlot.Content == null && !RecordSlotScroll.IsVisible)
			return;
		RecordSlot.Content = null;
		RecordSlotScroll.IsVisible = false;
	}

	private void OnItemsListViewScrolled(object sender, ItemsViewScrolledEventArgs e)
	{
		// Only the first visible index is kept; RememberScrollAndGoToTop snapshots it.
		_lastFirstVisibleItemIndex = e.FirstVisibleItemIndex;
	}

	/// <summary>Запоминает позицию списка и прокручивает его наверх.</summary>
	internal void RememberScrollAndGoToTop()
	{
		_rememberedScrollIndex = _lastFirstVisibleItemIndex;
		// The flag is separate from the index so a remembered index of 0 still counts as a pending
		// restore, which consumes it.
		_hasRememberedScroll = true;
		if (ItemsListView.ItemsSource != null)
			ItemsListView.ScrollTo(0, -1, ScrollToPosition.Start, false);
	}

	/// <summary>Возвращает ранее запомненную позицию прокрутки списка.</summary>
	internal void RestoreRememberedScroll()
	{
		if (!_hasRememberedScroll)
			return;
		_hasRememberedScroll = false;
		// Index 0 is already the top after RememberScrollAndGoToTop, so no scroll is needed;
		// ItemsSource null means there is nothing to scroll.
		if (_rememberedScrollIndex > 0 && ItemsListView.ItemsSource != null)
			ItemsListView.ScrollTo(_rememberedScrollIndex, -1, ScrollToPosition.Start, false);
	}

	/// <summary>
	/// Затемняет панель инструментов и список, когда в области формы открыта карточка
	/// (форма в боковой панели поверх этой области). Карточка формы не затемняется.
	/// </summary>
	internal void SetFormSlotDimmed(bool dimmed)
	{
		// Example: dimmed gives 0.45 opacity, undimmed gives 1.0. Input and the accessibility tree
		// are turned off together so dimmed controls cannot be reached by touch, keyboard or
		// screen reader.
		double opacity = dimmed ? 0.45 : 1.0;

		ToolbarRow.Opacity = opacity;
		ToolbarRow.IsEnabled = !dimmed;
		ToolbarRow.InputTransparent = dimmed;
		AutomationProperties.SetIsInAccessibleTree(ToolbarRow, !dimmed);

		ItemsListView.Opacity = opacity;
		ItemsListView.IsEnabled = !dimmed;
		ItemsListView.InputTransparent = dimmed;
		AutomationProperties.SetIsInAccessibleTree(ItemsListView, !dimmed);
	}

	/// <summary>Размещает карточку в области формы. maxWidth задаёт ширину, занятую карточкой.</summary>
	internal void ShowFormSlotCard(View card, double? maxWidth,
		jalsaTix.Services.Forms.IRecordPreviewSource? rowPreview = null)
	{
		FormSlot.Content = card;
		// Null maxWidth means no limit, since PositiveInfinity lifts the cap.
		FormSlotScroll.MaximumWidthRequest = maxWidth ?? double.PositiveInfinity;
		// В двух колонках формы и предпросмотр занимают всю ширину, иначе форма схлопывается до узкой карточки.
		FormSlotScroll.HorizontalOptions = rowPreview != null ? LayoutOptions.Fill : LayoutOptions.Start;
		ShowFormRowPreview(rowPreview);
		UpdateFormSlotMaxHeight();
		FormSlotScroll.IsVisible = true;
	}

	/// <summary>Очищает область формы. Вызывается при скрытии карточки.</summary>
	internal void ClearFormSlotCard()
	{
		FormSlot.Content = null;
		ClearFormRowPreview();
		FormSlotScroll.IsVisible = false;
	}

	/// <summary>Ограничивает высоту карточки формы по высоте самой области, чтобы прокручивалась она сама.</summary>
	private void UpdateFormSlotMaxHeight()
	{
		// В списке не в фокусе PaneHeaderRow свернут, и тогда IsVisible==false, а Height сохраняет
		// прежнее значение. Не вычитая неактивный заголовок, форма подрезалась снизу и терялись кнопки сохранения.
		double headerHeight = PaneHeaderRow.IsVisible ? PaneHeaderRow.Height : 0;
		double toolbarHeight = ToolbarRow.Height;
		// Before the first layout Height is 0 or negative, so the cap is left unchanged until real
		// sizes arrive.
		if (Height <= 0 || headerHeight < 0 || toolbarHeight < 0)
			return;
		const double margin = 24;
		// Example: Height 800, header 60, toolbar 48 gives available = 800 - 60 - 48 - 24 = 668.
		double available = Height - headerHeight - toolbarHeight - margin;
		// A space of 100 or less is treated as not laid out yet, and the previous cap is kept.
		if (available <= 100)
			return;
		// With the row preview visible the form gets what is left after the preview, but never
		// less than MinFormSlotHeight.
		FormSlotScroll.MaximumHeightRequest = FormPreviewSlot.IsVisible
			? Math.Max(available - FormPreviewSlotHeight(), MinFormSlotHeight)
			: available;
		RecordSlotScroll.MaximumHeightRequest = available;
	}

	private void OnItemsPaneSizeChangedForFormSlot(object sender, EventArgs e)
	{
		// Recalculation runs only while one of the slots is showing.
		if (FormSlotScroll.IsVisible || RecordSlotScroll.IsVisible)
			UpdateFormSlotMaxHeight();
	}

	/// <summary>Подстраивает подписи под текущий режим панели: число панелей и доступная ширина.</summary>
	internal void ApplyPaneMode(ContentPaneCount panes)
	{
		// Only the wide layout has the add-record button and side panel to adjust; narrow layout
		// ignores pane-count changes.
		if (!m_isWideLayout)
			return;

		bool isWide = panes == ContentPaneCount.Dual;
		ItemsAddRecordButton.ImageSource = isWide ? AddRecordPlusGlyph : ImageSource.FromFile("add.png");
		m_currentPanes = panes;

		ApplyAddRecordButtonLabel();
		RecalculateSidePanelMode();
	}

	/// <summary>
	/// Null means not calculated yet; it reads as Modal until RecalculateSidePanelMode runs.
	/// </summary>
	public SidePanelMode CurrentSidePanelMode => m_sidePanelMode ?? SidePanelMode.Overlay;

	/// <summary>Происходит при пересчёте режима боковой панели.</summary>
	public event EventHandler? SidePanelModeChanged;

	public event EventHandler? RecordSidePanelBackRequested;

	public event EventHandler? RecordSidePanelCloseRequested;

	public event EventHandler? RecordSidePanelEditRequested;

	public event EventHandler? RecordSidePanelMoreRequested;

	public void ShowSidePanel(View content, string title, bool showEdit, string editName, bool showMore)
	{
		ArgumentNullException.ThrowIfNull(content);
		// Treats a panel in mid-hide as hidden, so a reshow during the hide animation plays the
		// show animation again.
		bool wasHidden = !RecordSidePanel.IsVisible || m_sidePanelHiding;
		// Clearing the hiding flag before recalculation matters, since RecalculateSidePanelMode
		// returns early while hiding.
		m_sidePanelHiding = false;
		m_sidePanelHoldsForm = false;
		// A record detail in the panel is released first so the panel body is not left pointing at
		// a view the list will reuse.
		ReleaseRecordDetailFromSidePanel();
		SetSidePanelHost(SidePanelHostKind.Cards);
		RecordSidePanel.UiPrefix = "CardPanel";
		RecordSidePanel.ShowHeader = true;
		RecordSidePanel.Title = title;
		RecordSidePanel.ShowEdit = showEdit;
		RecordSidePanel.EditName = editName;
		RecordSidePanel.ShowMore = showMore;
		RecordSidePanel.Body = content;
		RecordSidePanel.IsVisible = true;
		RecalculateSidePanelMode();
		// Dims at once with the mode computed now, then recalculates again after layout because
		// Width may not reflect the panel yet.
		SetFormSlotDimmed(CurrentSidePanelMode == SidePanelMode.Overlay);
		Dispatcher.Dispatch(RecalculateSidePanelMode);
		if (wasHidden)
			RecordSidePanel.PlayShowAnimation();
	}

	public void ShowSidePanelForm(View form)
	{
		ArgumentNullException.ThrowIfNull(form);
		bool wasHidden = !RecordSidePanel.IsVisible || m_sidePanelHiding;
		m_sidePanelHiding = false;
		m_sidePanelHoldsForm = true;
		ReleaseRecordDetailFromSidePanel();
		SetSidePanelHost(SidePanelHostKind.Cards);
		RecordSidePanel.UiPrefix = "CardPanel";
		RecordSidePanel.ShowHeader = false;
		RecordSidePanel.Body = form;
		RecordSidePanel.IsVisible = true;
		RecalculateSidePanelMode();
		// A form in the side panel always dims the list, whatever the mode.
		SetFormSlotDimmed(true);
		Dispatcher.Dispatch(RecalculateSidePanelMode);
		if (wasHidden)
			RecordSidePanel.PlayShowAnimation();
	}

	public void FocusSidePanelEdit()
	{
		RecordSidePanel.FocusEdit();
	}

	public void HideSidePanel()
	{
		if (!RecordSidePanel.IsVisible)
			return;
		// Обнуление принудит пересчитать режим при следующем показе.
		m_sidePanelMode = null;
		m_sidePanelHiding = true;
		m_sidePanelHoldsForm = false;
		m_sidePanelHoldsRecordDetail = false;
		SetFormSlotDimmed(false);
		RecordSidePanel.PlayHideAnimation(() =>
		{
			RecordSidePanel.IsVisible = false;
			RecordSidePanel.Body = null;
			RecordSidePanel.ShowHeader = true;
			m_sidePanelHiding = false;
			// Dimming is cleared again after the animation in case a recalculation during it set
			// dimming back.
			SetFormSlotDimmed(false);
		});
	}

	/// <summary>
	/// A panel holding the record detail does not count as the public side panel.
	/// </summary>
	public bool IsSidePanelVisible => RecordSidePanel.IsVisible && !m_sidePanelHoldsRecordDetail;

	public bool SidePanelEditEnabled
	{
		set => RecordSidePanel.EditEnabled = value;
	}

	private void OnItemsPaneSizeChangedForSidePanel(object sender, EventArgs e)
	{
		RecalculateSidePanelMode();
	}

	/// <summary>
	/// Задаёт область размещения панели. Смена области сбрасывает режим, иначе панель
	/// осталась бы оверлеем над формой после краткого окна в две панели в карточке.
	/// </summary>
	private void SetSidePanelHost(SidePanelHostKind host)
	{
		if (m_sidePanelHost != host)
		{
			m_sidePanelHost = host;
			m_sidePanelMode = null;
		}
	}

	/// <summary>
	/// Отдаёт боковой панели блок под записью. Ни подписи, ни отмены: закрытие идёт по тем
	/// же правилам, что и у открытого ниже блока, и прокрутка к нему не нужна.
	/// </summary>
	private void ShowRecordDetailInSidePanel(View detail)
	{
		bool wasHidden = !RecordSidePanel.IsVisible || m_sidePanelHiding;
		m_sidePanelHiding = false;
		m_sidePanelHoldsForm = false;
		m_sidePanelHoldsRecordDetail = true;
		SetSidePanelHost(SidePanelHostKind.Documents);
		// Re-detaching the same body would remove it from the panel it already sits in, so that
		// step is skipped.
		if (!ReferenceEquals(RecordSidePanel.Body, detail))
		{
			RecordDetailEntry.DetachFromParent(detail, null);
			RecordSidePanel.Body = detail;
		}
		RecordSidePanel.UiPrefix = "CardPanel";
		RecordSidePanel.ShowHeader = false;
		RecordSidePanel.IsVisible = true;
		RecalculateSidePanelMode();
		SetFormSlotDimmed(CurrentSidePanelMode == SidePanelMode.Overlay);
		Dispatcher.Dispatch(RecalculateSidePanelMode);
		if (wasHidden)
			RecordSidePanel.PlayShowAnimation();
	}

	/// <summary>Отпускает блок записи, если панель сейчас его держит: возможно, панель уже заняла форма.</summary>
	private void ReleaseRecordDetailFromSidePanel()
	{
		if (!m_sidePanelHoldsRecordDetail)
			return;
		m_sidePanelHoldsRecordDetail = false;
		RecordSidePanel.Body = null;
	}

	/// <summary>Выбирает боковой или модальный режим по области размещения и ширине панели.</summary>
	private void RecalculateSidePanelMode()
	{
		if (!RecordSidePanel.IsVisible || m_sidePanelHiding)
			return;

		SidePanelMode mode = SidePanelPlacementDecision.Resolve(
			m_sidePanelHost, m_currentPanes, Width, m_sidePanelMode);
		// An unchanged mode skips the relayout below, which is costly and would fire
		// SidePanelModeChanged.
		if (mode == m_sidePanelMode)
			return;
		m_sidePanelMode = mode;
		RecordSidePanel.Mode = mode;

		// В закреплённом режиме панель стоит во второй колонке с шириной по области размещения;
		// в модальном она заполняет всю ширину области поверх списка.
		if (mode == SidePanelMode.Docked)
		{
			Grid.SetColumnSpan(RecordSidePanel, 1);
			Grid.SetColumn(RecordSidePanel, 1);
			// Adds 1 to the host width given by the placement rule.
			RecordSidePanel.WidthRequest = SidePanelPlacementDecision.PanelWidthFor(m_sidePanelHost) + 1;
			RecordSidePanel.HorizontalOptions = LayoutOptions.End;
		}
		else
		{
			Grid.SetColumn(RecordSidePanel, 0);
			Grid.SetColumnSpan(RecordSidePanel, 2);
			// -1 clears the width request so Fill takes the whole two-column span.
			RecordSidePanel.WidthRequest = -1;
			RecordSidePanel.HorizontalOptions = LayoutOptions.Fill;
		}

		// Панель меняет доступную ширину; без перекомпоновки, начиная от области размещения,
		// список и карточки под ним остаются с прежней шириной, либо боковая панель
		// получает лишние полосы прокрутки по бокам.
		RecordSidePanel.InvalidateMeasure();
		ItemsListView.InvalidateMeasure();

		// The list stays dimmed with the panel docked when that panel holds a form.
		SetFormSlotDimmed(mode == SidePanelMode.Overlay || m_sidePanelHoldsForm);
		SidePanelModeChanged?.Invoke(this, EventArgs.Empty);

		// Сетка плиток выбирала бы шаблон по ширине, стоящей до изменения режима.
		if (BindingContext is ItemsViewModel vm
			&& vm.IsCategoryDiscountCards
			&& vm.DiscountCardView == DiscountCardViewType.TwoColumn
			&& m_isWideLayout)
		{
			Dispatcher.Dispatch(RecalculateDiscountCardTileGrid);
		}
	}

	/// <summary>
	/// Активная кнопка «добавить запись» в списке карточек.
	/// </summary>
	internal void SetAddRecordActive(bool active)
	{
		if (!m_isWideLayout || Application.Current == null)
			return;
		ItemsAddRecordButton.Style = Application.Current.Resources[
			active ? "AddRecordButtonActiveStyle" : "ButtonStyle"] as Style;
	}

	public void OnPaneAppearing()
	{
		var itemsPage = Host as ItemsPage;

		if (IsQuickAccess)
		{
			// Quick access always binds the list directly and skips the subscription handler and
			// the detail projection.
			ItemsListView.SetBinding(ItemsView.ItemsSourceProperty, "Items");

			try
			{
				m_bLockSelectItem = false;
				m_fSwipeOffset = 0;
				CloseSwipeView();
				itemsPage?.CloseFabMenu();
				itemsPage?.SetFabButtonVisible(true);
				itemsPage?.ShowFabButton(true);
				ViewModel.LoadItemsCommand.Execute(null);
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
			}
			return;
		}

		// Subscribed here and removed in OnPaneDisappearing; each appearing must be paired with a
		// disappearing or the handler runs twice.
		jalsaTix.Subscriptions.Subscriptions.UpdateSubscription += Subscriptions_UpdateSubscription;

		if (m_isWideLayout)
		{
			AttachDetailProjection();
		}
		else
		{
			ItemsListView.SetBinding(ItemsView.ItemsSourceProperty, "Items");
		}

		try
		{
			m_bLockSelectItem = false;
			m_fSwipeOffset = 0;
			CloseSwipeView();
			itemsPage?.CloseFabMenu();

			if (m_isWideLayout)
				SetAddRecordInteractionEnabled(true);

			// Without the new-documents feature the list is replaced by the subscription offer.
			if (ViewModel.IsCategoryDocuments && !Services.Features.IsAvailableNewDocuments())
			{
				ItemsListView.IsVisible = false;
				SearchBarItem.IsVisible = false;
				SubscriptionInfoLayout.IsVisible = true;
				itemsPage?.ShowFabButton(true);
				itemsPage?.SetFabButtonVisible(true);
			}
			else
			{
				SearchBarItem.IsVisible = true;
				SubscriptionInfoLayout.IsVisible = false;
				itemsPage?.SetFabButtonVisible(true);

				// Loads only when the list is empty; otherwise the cached list is kept and just
				// re-checked for expired passwords.
				if (ViewModel?.Items?.Count == 0)
				{
					ViewModel.LoadItemsCommand.Execute(null);
				}
				else
				{
					if (_checkValidPassword)
					{
						CheckValidPasswordItems();
						_checkValidPassword = false;
					}
				}
				itemsPage?.ShowFabButton(true);
			}
		}
		catch (Exception ex)
		{
			Debug.WriteLine(ex.Message);
		}
	}

	public void OnPaneDisappearing()
	{
		// Подписка на обновления не должна жить, пока вкладка свёрнута: иначе каждое событие
		// перезагружает список свёрнутой вкладки.
		jalsaTix.Subscriptions.Subscriptions.UpdateSubscription -= Subscriptions_UpdateSubscription;
	}

	private void Subscriptions_UpdateSubscription(object sender, EventArgs e)
	{
		ViewModel.LoadItemsCommand.Execute(null);
	}

	private void ResultLoadItemsCommand()
	{
		if (_checkValidPassword)
		{
			CheckValidPasswordItems();
			_checkValidPassword = false;
		}

		// Перезагрузка списка пересоздаёт объекты, и выбранная карточка отстала бы от
		// него. Её копию подменяем на запись из свежего списка.
		if (ViewModel.IsCategoryDiscountCards
			&& Services.Layout.AdaptiveSessionState.Current.SelectedItem is DiscountCard)
		{
			Services.Layout.AdaptiveSessionState.Current.RebindSelectedItem(ViewModel.Items);

			// Closing is asked for only when the card is truly gone: with a search query active it
			// may just be filtered out, and an open form keeps it.
			if (!ViewModel.Items.Any(i => i is DiscountCard dc &&
				dc.GUID == Services.Layout.AdaptiveSessionState.Current.SelectedItem?.GUID)
				&& string.IsNullOrEmpty(ViewModel.Query)
				&& !m_sidePanelHoldsForm)
			{
				// Карточка пропала из списка: закрытие её панели на стороне владельца.
				CardPanelRecordDisappeared?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler? CardPanelRecordDisappeared;

	private void CheckValidPasswordItems()
	{
		SettingsData settings = ViewModel.DataStore.GetSettingsData();

		if (settings.PasswordTimeValid > 0)
		{
			// PasswordTimeValid is in days. Example: 90 marks a password changed more than 90 days
			// ago as expired. Zero or less turns the check off.
			TimeSpan dt = new TimeSpan(settings.PasswordTimeValid, 0, 0, 0);
			DateTime dtNow = DateTime.UtcNow;
			foreach (BaseItem item in ViewModel.Items)
			{
				if (item is Item)
				{
					var it = item as Item;
					if (!string.IsNullOrEmpty(it?.Password))
					{
						// Zero ticks means no change date was recorded, and such passwords are
						// never marked expired.
						if (it.DatePasswordModify.Ticks > 0 && it.DatePasswordModify + dt <= dtNow)
						{
							item.IsPasswordExpired = true;
							ShowNotify(item.GUID, AppResource.ToastPasswordExpired, string.Format(AppResource.ToastPasswordExpiredText, item.Text));
							continue;
						}
					}
					// Items with no password, or one still in date, have the expired flag cleared.
					if (it != null) it.IsPasswordExpired = false;
				}
			}
		}
	}

	private void ShowNotify(string guidItem, string title, string text)
	{
	}
	private async void OnItemSelected(object sender, SelectionChangedEventArgs args)
	{
		if (m_bSwipeSelectItem || m_bLockSelectItem)
			return;
		m_swipeView?.Close();
		// The inserted detail entry is itself an item in the list; selecting it is undone and does
		// not open anything.
		if (args.CurrentSelection.Count > 0 && args.CurrentSelection[0] is RecordDetailEntry)
		{
			ItemsListView.SelectedItem = null;
			return;
		}
		if (args.CurrentSelection.Count > 0)
			await ActivateRowAsync(args.CurrentSelection[0] as BaseItem);
	}

	private void OnRowActivated(object? sender, BaseItem item)
	{
		_ = ActivateRowAsync(item);
	}

	/// <summary>
	/// Повторное касание того же ряда в течение окна (дребезг сигнала клавиатуры).
	/// </summary>
	private bool IsRepeatedRowActivation(BaseItem item)
	{
		long now = Environment.TickCount64;
		bool repeated = string.Equals(_lastRowActivationGuid, item.GUID, StringComparison.Ordinal)
			&& now - _lastRowActivationTicks < RowActivationDedupMs;
		_lastRowActivationGuid = item.GUID;
		_lastRowActivationTicks = now;
		return repeated;
	}

	/// <summary>Блок записи под этим рядом уже открыт, активация ничего не меняет.</summary>
	private bool IsRecordDetailOpenUnder(BaseItem item)
	{
		return _detailEntry != null
			&& _detailProjection is { IsDetailInserted: true }
			&& string.Equals(_detailAnchor?.GUID, item.GUID, StringComparison.Ordinal);
	}

	/// <summary>
	/// Активирует ряд: повтор в окне дедупликации отбрасывается, повторная активация ряда
	/// с открытым блоком закрывает запись, иначе запись открывается.
	/// </summary>
	private async Task ActivateRowAsync(BaseItem? item)
	{
		if (item == null || IsRepeatedRowActivation(item))
		{
			ItemsListView.SelectedItem = null;
			return;
		}

		// Блок под этим рядом уже открыт: повторная активация закрывает запись во вторичной области.
		if (IsRecordDetailOpenUnder(item))
		{
			if (Host is Services.Layout.IRecordPaneHost hostPane)
			{
				ItemsListView.SelectedItem = null;
				await hostPane.CloseRecordInPaneAsync();
				return;
			}
		}

		await OpenItemAsync(item);
	}

	private async Task OpenItemAsync(BaseItem? baseitem)
	{
		if (baseitem == null || Host == null)
			return;

		// Блок записи под этим рядом уже открыт: активация ничего не меняет.
		if (IsRecordDetailOpenUnder(baseitem))
		{
			ItemsListView.SelectedItem = null;
			return;
		}

		if (baseitem.IsLocked)
		{
			if (IsQuickAccess)
			{
				// В быстром доступе заблокированную запись открыть нельзя.
				var confirmPopup = new ConfirmationPopup(
					jalsaTix.Resources.AppResource.SettingsShotcutDiscountLable,
					string.Format(AppResource.DiscountQuickAccessLockedCard, ViewModel.AppName),
					ConfirmationPopup.ConfirmationType.Warning, ViewModel.OpenAppButtonText, AppResource.Cancel, false);
				await Host.ShowPopupAsync(confirmPopup);
				if (confirmPopup.ConfirmResult)
					await ((App)Application.Current!).OpenFullAppFromQuickAccessAsync();
				return;
			}

			await SubscriptionView.ShowSubscriptionOfferAsync(Host);
			return;
		}

		// Уводят со страницы только по явному выбору записи, не по лишнему событию
		// ListView: от него переход бы обходил проверку, и форма молча закрывалась.
		if (!await Services.Forms.InlineFormCoordinator.Current.RequestLeaveAsync(
			ItemDataLib.Forms.FormTrigger.SelectOtherRecord))
		{
			ItemsListView.SelectedItem = null;
			return;
		}

		// Запись сессии обновляется до навигации: переход выбирает вкладку по виду записи,
		// и запись с внутренним типом чужой вкладки не попадала бы на вкладку из списка.
		Services.Layout.AdaptiveSessionState.Current.SelectedItem = baseitem;

		if (baseitem is Item item)
			await ShowItemDetailPage(item, false);
		else if (baseitem is CreditCard cc)
			await ShowCardDetailPage(cc, false);
		else if (baseitem is DiscountCard dc)
			await ShowDiscountCardDetailPage(dc, false);
		else if (baseitem is DocumentItem di)
			await ShowDocumentDetailPage(di, false);

		ItemsListView.SelectedItem = null;
	}

	private async void OnSubscriptionButtonClicked(object sender, EventArgs e)
	{
		if (Host == null)
			return;

		await SubscriptionView.ShowSubscriptionOfferAsync(Host);
	}

	/// <summary>
	/// Показывает запись во вторичной области своей стороны. При исключении снимает
	/// блокировку выбора и пробрасывает исключение дальше.
	/// </summary>
	private bool TryShowInPane(Services.Layout.IRecordPaneHost host, BaseItem item, bool editMode)
	{
		try
		{
			return host.TryShowRecordInPane(item, editMode);
		}
		catch (Exception ex)
		{
			m_bLockSelectItem = false;
			Debug.WriteLine("[ItemsPage] открытие записи во вторичной области не удалось: " + ex.Message);
			throw;
		}
	}

	private async Task ShowItemDetailPage(Item item, bool bEditMode)
	{
		// m_bLockSelectItem blocks a second open while a navigation is in progress.
		if (m_bLockSelectItem || Host == null)
			return;

		m_bLockSelectItem = true;

		if (Host is Services.Layout.IRecordPaneHost pane && TryShowInPane(pane, item, bEditMode))
		{
			// The lock is cleared only when the pane shows the record in place; after a page push
			// it stays set until OnPaneAppearing clears it.
			m_bLockSelectItem = false;
			return;
		}

		// The detail page edits a clone, so changes do not reach the list item unless saved.
		var clone = item.Clone() as Item;
		await Host.Navigation.PushAsync(new ItemDetailPage(new ItemDetailViewModel(clone, bEditMode)), false);
	}
}
