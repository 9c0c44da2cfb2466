using System;
using System.Linq;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services;
using jalsaTix.ViewModels;

namespace jalsaTix.Views;


public partial class ItemsPage : ContentPage, Subscriptions.ISubscriptionPage, Services.Forms.IFormPresenter
{
    private ItemsViewModel? viewModel;

    private bool m_bLockSelectItem;
    private Category m_category;

    // Form-session plumbing: the exclusive New Record sub-page we push onto
    // this page's navigation stack for Create, so subsequent state calls can attach to
    // it. IFormPresenter drives a single sub-page here — no modal, no inline pane.
    private Views.Forms.NewRecordPage? _activeNewRecordPage;

    // FAB expansion state
    private bool _isFabMenuOpen = false;

    private ShimmerAnimationService? _shimmerService;

    private bool _isLongPressTriggered = false;

    public bool IsQuickAccess
    {
        get
        {
            // This is false while viewModel is unset, so the page behaves as a normal section
            // until the view-model exists.
            return viewModel?.IsQuickAccess ?? false;
        }
    }

    public ItemsPage(Category category, ItemDataLib.QuickAccess.DiscountQuickAccessSource quickAccessSource)
	{
        // Any exception here is swallowed, so a failed build leaves the page with only the fields
        // assigned so far, possibly with a null viewModel.
        try
        {
            // The navigation bar stays hidden from construction until ItemsPage_Loaded turns it
            // back on.
            NavigationPage.SetHasNavigationBar(this, false);

            Loaded += ItemsPage_Loaded;
            Unloaded += ItemsPage_Unloaded;

            m_category = category;
            
            InitializeComponent();

            // The ItemsPaneView hosts the search strip, the record list and the FAB strip and
            // drives every per-item action.
            ItemsPane.Host = this;
            ItemsPane.SetInitialCheckValidPassword(false);
            ItemsPane.SetHeaderCategory(m_category);
            
            BindingContext = viewModel = new ItemsViewModel(m_category.GUID, m_category.Name, quickAccessSource);
            viewModel.ExecuteResultEvent += ResultLoadItemsCommand;
            
            Title = m_category.Name;
            // This must run after viewModel is assigned: IsQuickAccess reads false without it, and
            // the category checks below dereference it.
            UpdateFabMenuItems();
            
            CheckValidPassword = false;

            // Быстрый доступ не имеет шиммер-анимации FAB
            _shimmerService = null;
        }
		catch (Exception ex)
		{
        }
    }

    public ItemsPage(Category category)
    {
        try
        {
            NavigationPage.SetHasNavigationBar(this, false);

            Loaded += ItemsPage_Loaded;
            Unloaded += ItemsPage_Unloaded;

            m_category = category;

            InitializeComponent();

            // The ItemsPaneView hosts the search strip, the record list and the FAB strip and
            // drives every per-item action.
            ItemsPane.Host = this;
            ItemsPane.SetInitialCheckValidPassword(true);
            ItemsPane.SetHeaderCategory(m_category);
            
            BindingContext = viewModel = new ItemsViewModel(m_category.GUID, m_category.Name, false);
            viewModel.ExecuteResultEvent += ResultLoadItemsCommand;
            
            Title = m_category.Name;
            UpdateFabMenuItems();
            
            CheckValidPassword = true;
            
            // Инициализация шиммер-сервиса
            _shimmerService = new ShimmerAnimationService(this, "FabShimmerOverlay", "FabShimmerGradient",
                () => jalsaTix.Subscriptions.Subscriptions.Instance.IsSubscriptionActive());
        }
		catch (Exception ex)
		{
        }
    }

    private bool CheckValidPassword
    {
        get;
        set;
    }
    
    /// <summary>
    /// Обновляет видимость элементов FAB меню в зависимости от типа раздела
    /// </summary>
    private void UpdateFabMenuItems()
    {
        // Для Быстрого доступа FAB-меню скрыто полностью
        if (IsQuickAccess)
        {
            FabMenuSortDate.IsVisible = false;
            FabMenuSortName.IsVisible = false;
            FabMenuViewToggle.IsVisible = false;
            // In Quick Access a FAB tap toggles the view, so the central FAB icon itself shows the
            // current view type.
            UpdateFabViewToggleIcon();
            return;
        }
        
        // Для "Мои скидочные карты" удаляем сортировку по Дата и Наименование, добавляем переключение отображения
        if (viewModel.IsCategoryDiscountCards)
        {
            FabMenuSortDate.IsVisible = false;
            FabMenuSortName.IsVisible = false;
            FabMenuViewToggle.IsVisible = true;
            UpdateFabViewToggleIcon();
        }
        // Для "Мои документы" заменяем сортировку по Дата на сортировку по Тип документа
        else if (viewModel.IsCategoryDocuments)
        {
            FabMenuSortDate.IsVisible = true;
            FabMenuSortName.IsVisible = true;
            FabMenuViewToggle.IsVisible = false;
            UpdateSortDateButtonText();
        }
        // Для остальных разделов убираем переключение отображения
        else
        {
            FabMenuSortDate.IsVisible = true;
            FabMenuSortName.IsVisible = true;
            FabMenuViewToggle.IsVisible = false;
            UpdateSortDateButtonText();
        }
    }
    
    /// <summary>
    /// Обновляет текст кнопки сортировки по дате в зависимости от типа раздела
    /// </summary>
    private void UpdateSortDateButtonText()
    {
        // This expects the first child to be a Border holding a StackLayout. Any other layout
        // leaves the label text unchanged without error.
        var frame = FabMenuSortDate.Children.FirstOrDefault() as Border;
        if (frame?.Content is StackLayout stackLayout)
        {
            var label = stackLayout.Children.OfType<Label>().FirstOrDefault();
            if (label != null)
            {
                // Only the caption changes. FabSortDate_Tapped still calls SortByDate in both
                // cases.
                label.Text = viewModel.IsCategoryDocuments ? jalsaTix.Resources.AppResource.BrowserSortDocumentType : jalsaTix.Resources.AppResource.BrowserSortDate;
            }
        }
    }
    
    /// <summary>
    /// Обновляет иконку кнопки переключения отображения в зависимости от текущего типа
    /// </summary>
    internal void UpdateFabViewToggleIcon()
    {
        var viewType = viewModel.DiscountCardView;
        // An unknown view type falls back to the list icon.
        string iconName = viewType switch
        {
            DiscountCardViewType.Sequential => "view_list",
            DiscountCardViewType.TwoColumn => "view_grid",
            _ => "view_list"
        };
        
        // Определяем название иконки в зависимости от темы
        string fileName = Application.Current != null && Application.Current.RequestedTheme == AppTheme.Dark
            ? $"{iconName}_white"
            : iconName;
        
        // Обновляем иконку в FabMenuViewToggle
        if (IsQuickAccess)
        {
            // Для Быстрого доступа обновляем центральную кнопку
            FabIcon.Source = ImageSource.FromFile($"{fileName}.png");
        }
        else
        {
            // Для обычных разделов обновляем иконку в пункте меню
            FabViewToggleLabelIcon.Source = ImageSource.FromFile($"{fileName}.png");
        }
    }
    
    private void ItemsPage_Loaded(object sender, EventArgs e)
    {
        NavigationPage.SetHasNavigationBar(this, true);

        // Запускаем шиммер-анимацию только для обычных разделов (не для Быстрого доступа)
        if (!IsQuickAccess && FabButton.IsVisible && _shimmerService != null)
        {
            // The shimmer starts only once the overlay has a native view. If it has none yet, the
            // start is skipped for this load and not retried.
            var handler = FabShimmerOverlay?.Handler;
            if (handler?.PlatformView != null)
            {
                try
                {
                    // Запускаем автоматически с параметрами: многократное свечение
                    // с задержками между циклами (1 сек, 7 сек, 10 сек)
                    _shimmerService.Start(initialDelay: 1000, minInterval: 7000, maxInterval: 10000);
                }
                catch (Exception ex)
                {
                }
            }
        }

    }

    private void ItemsPage_Unloaded(object sender, EventArgs e)
    {
        // After the first unload, later Loaded events no longer reach ItemsPage_Loaded.
        Loaded -= ItemsPage_Loaded;

        // Reset the pane to idle.
        ItemsPane.ClearItemsSource();

        // Закрываем FAB меню при уходе со страницы
        CloseFabMenu();

        // Останавливаем шиммер-анимацию при уходе со страницы
        try
        {
            // This blocks the UI thread for at most 500 ms. If Stop has not finished by then,
            // unloading carries on.
            _shimmerService?.Stop().Wait(500);
        }
        catch (Exception ex)
        {
        }
    }

    protected override void OnAppearing()
	{
        base.OnAppearing();

        // (Re)subscribe the pane's UI events and refresh the list on each return.
        ItemsPane.OnPaneAppearing();
    }

    /// <summary>
    /// Toggles the FAB purely via IsVisible.
    /// </summary>
    internal void SetFabButtonVisible(bool visible)
    {
        // Loaded checks FabButton.IsVisible, so hiding the FAB before load also suppresses the
        // shimmer.
        FabButton.IsVisible = visible;
    }

    private void ResultLoadItemsCommand()
    {
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Отключаемся от событий подписки при уходе со страницы
        jalsaTix.Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;

        // Release the pane's buffered tiles/images.
        ItemsPane.OnPaneDisappearing();
    }

    // TouchCompleted on a releasing finger, LongPressCompleted when the gesture hit
    // its delay.
    private async void FabButton_TouchCompleted(object sender, CommunityToolkit.Maui.Core.TouchGestureCompletedEventArgs e)
    {
        // A long press already handled this touch — release is not a tap.
        if (_isLongPressTriggered)
        {
            // The flag is cleared so only the one release after a long press is ignored.
            _isLongPressTriggered = false;
            return;
        }

        if (IsQuickAccess)
        {
            // Для Быстрого доступа переключаем отображение
            ItemsPane.ToggleViewType();
            return;
        }

        // Если FAB-меню закрыто, открываем форму создания (аналог iOS)
        // Если FAB-меню открыто, закрываем его
        if (_isFabMenuOpen)
        {
            // While the menu is open, a tap only closes it. It does not open the create form.
            await CloseFabMenuAsync();
        }
        else
        {
            await ItemsPane.AddNewRecordAsync();
        }
    }

    private async void FabButton_LongPressCompleted(object sender, CommunityToolkit.Maui.Core.LongPressCompletedEventArgs e)
    {
        if (IsQuickAccess)
        {
            // Long-press на FAB отключен для Быстрого доступа
            return;
        }

        // The flag is set before the subscription check, so the release that follows is swallowed
        // even when the menu does not open.
        _isLongPressTriggered = true;

        // Для раздела "Документы" long-press доступен только при наличии подписки (аналог iOS)
        if (viewModel.IsCategoryDocuments && !Services.Features.IsAvailableNewDocuments())
        {
            // Long-press недоступен — release of this touch stays inert too
            return;
        }

        // The device vibrates only when the menu is actually about to open.
        jalsaTix.ViewModels.BaseViewModel.SafeVibrate();

        // Long-press для раскрытия меню.
        await OpenFabMenuAsync();
    }

    /// <summary>
    /// Закрывает FAB-меню при нажатии на overlay
    /// </summary>
    private async void FabMenuOverlay_Tapped(object? sender, EventArgs e)
    {
        await CloseFabMenuAsync();
    }

    /// <summary>
    /// Опция сортировки по дате добавления
    /// </summary>
    private async void FabSortDate_Tapped(object? sender, EventArgs e)
    {
        // The sort runs only after the close animation, about 350 ms after the tap.
        await CloseFabMenuAsync();
        ItemsPane.SortByDate();
    }

    /// <summary>
    /// Опция сортировки по наименованию
    /// </summary>
    private async void FabSortName_Tapped(object? sender, EventArgs e)
    {
        await CloseFabMenuAsync();
        ItemsPane.SortByName();
    }

    /// <summary>
    /// Опция переключения отображения
    /// </summary>
    private async void FabViewToggle_Tapped(object? sender, EventArgs e)
    {
        await CloseFabMenuAsync();
        ItemsPane.ToggleViewType();
    }

    /// <summary>
    /// Открывает FAB-меню с анимацией
    /// </summary>
    private async Task OpenFabMenuAsync()
    {
        if (_isFabMenuOpen)
            return;

        // The flag is set before any await, so a second call during the animation returns early.
        _isFabMenuOpen = true;

        // Track menu opened
        if (viewModel.IsCategoryDiscountCards)
        {
            // The checks run in order discount cards, documents, cards, so the first matching
            // category names the event.
            Services.AnalyticsService.TrackEvent("fabmenu_opened_discountcards");
        }
        else if (viewModel.IsCategoryDocuments)
        {
            Services.AnalyticsService.TrackEvent("fabmenu_opened_documents");
        }
        else if (viewModel.IsCategoryCards)
        {
            Services.AnalyticsService.TrackEvent("fabmenu_opened_cards");
        }
        else
        {
            Services.AnalyticsService.TrackEvent("fabmenu_opened_items");
        }

        // Показываем overlay
        FabMenuOverlay.IsVisible = true;
        FabMenuContainer.IsVisible = true;

        // Анимация иконки FAB (вращение на 45 градусов)
        await FabIcon.RotateTo(45, 200, Easing.CubicOut);

        // Анимация появления пунктов меню с задержкой
        var menuItems = new List<View>();
        // Discount cards show only the view toggle. Every other section shows sort by name, then
        // sort by date.
        if (viewModel.IsCategoryDiscountCards)
        {
            menuItems.Add(FabMenuViewToggle);
        }
        else
        {
            menuItems.Add(FabMenuSortName);
            menuItems.Add(FabMenuSortDate);
        }
        
        var animationTasks = new List<Task>();
        for (int i = 0; i < menuItems.Count; i++)
        {
            var item = menuItems[i];
            // Each item starts 50 units lower and fully transparent, then slides up and fades in
            // over 200 ms.
            item.TranslationY = 50;
            item.Opacity = 0;

            // The stagger is 0 ms for the first item and 50 ms for the second, so two items finish
            // about 250 ms after the rotation.
            var delay = i * 50; // Задержка для каждого пункта

            // The delay runs off the UI thread. The animation itself is sent back to the main
            // thread because MAUI view animations must run there.
            var task = Task.Run(async () =>
            {
                await Task.Delay(delay);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Task.WhenAll(
                        item.TranslateTo(0, 0, 200, Easing.CubicOut),
                        item.FadeTo(1, 200)
                    );
                });
            });

            animationTasks.Add(task);
        }

        await Task.WhenAll(animationTasks);
    }

    /// <summary>
    /// Закрывает FAB-меню с анимацией
    /// </summary>
    private async Task CloseFabMenuAsync()
    {
        if (!_isFabMenuOpen)
            return;

        // The flag is cleared before any await, so repeated taps during the close animation return
        // early.
        _isFabMenuOpen = false;

        // Анимация иконки FAB (возврат в исходное положение)
        await FabIcon.RotateTo(0, 200, Easing.CubicOut);

        // Анимация скрытия пунктов меню
        var menuItems = new List<View>
        {
            FabMenuSortDate,
            FabMenuSortName,
            FabMenuViewToggle
        };

        // All three items are animated out even if some are hidden. Each ends 30 units lower and
        // transparent.
        var animationTasks = menuItems.Select(item => Task.WhenAll(
            item.TranslateTo(0, 30, 150, Easing.CubicIn),
            item.FadeTo(0, 150)
        )).ToList();

        // The overlay and container are hidden only after every fade-out has completed.
        await Task.WhenAll(animationTasks);

        // Скрываем overlay
        FabMenuOverlay.IsVisible = false;
        FabMenuContainer.IsVisible = false;
    }

    /// <summary>
    /// Синхронно закрывает FAB-меню без анимации (при выгрузке страницы)
    /// </summary>
    internal void CloseFabMenu()
    {
        // This resets to the same offset 50 and opacity 0 that OpenFabMenuAsync sets, and also
        // drops a pending long-press flag.
        _isFabMenuOpen = false;
        _isLongPressTriggered = false;

        // Возвращаем состояние без анимации
        FabIcon.Rotation = 0;
        FabMenuOverlay.IsVisible = false;
        FabMenuContainer.IsVisible = false;

        // Сбрасываем состояние пунктов меню
        FabMenuSortDate.Opacity = 0;
        FabMenuSortDate.TranslationY = 50;
        FabMenuSortName.Opacity = 0;
        FabMenuSortName.TranslationY = 50;
        FabMenuViewToggle.Opacity = 0;
        FabMenuViewToggle.TranslationY = 50;
    }

    /// <summary>
    /// Вызывается внешним событием при необходимости показать страницу выбора подписки.
    /// </summary>
    internal async void OnSelectSubscriptionPopup(object? sender, EventArgs e)
    {
        await this.ClosePopupAsync(); // Закрываем всплывающее окно покупки подписки
        // Both handlers are attached before the check, so events raised while it runs are caught.
        // Whichever handler fires first detaches both.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;
        await SubscriptionView.CheckAndShowSubscription(this);
    }
    
    private void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        // Отключаем подписку, чтобы не реагировать на это событие в дальнейшем.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }
    
    /// <summary>
    /// Обработчик события ошибки подписки от RuStore
    /// </summary>
    private async void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        // Отключаемся от событий после получения результата
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }
    
    /// <summary>Explicit ISubscriptionPage bridge — forwards to the page's handler.</summary>
    void Subscriptions.ISubscriptionPage.OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
        => OnEventInitBillingRuStoreSuccess(sender, e);

    /// <summary>Explicit ISubscriptionPage bridge — forwards to the page's handler.</summary>
    void Subscriptions.ISubscriptionPage.OnEventSubscriptionError(object? sender, EventArgs e)
        => OnEventSubscriptionError(sender, e);

    // -----------------------------------------------------------------------
    // IFormPresenter — the create-form host.
    //
    // One session at a time. NewRecord (Create) pushes an exclusive NewRecordPage onto
    // this page's navigation stack; other form kinds are ignored here.
    // -----------------------------------------------------------------------

    /// <summary>
    /// IFormPresenter.Present(session). Hosts the New-Record form by pushing the
    /// NewRecordPage onto this page's navigation stack. A prebuilt view-model may be
    /// supplied via `session.ViewModel`; otherwise one is built via the factory for
    /// the session's RecordType.
    /// </summary>
    void Services.Forms.IFormPresenter.Present(Services.Forms.FormSession session)
    {
        // Non-NewRecord sessions, a missing record type, or a missing view-model without a section
        // push nothing, and adding records stays enabled.
        if (session.Kind != ItemDataLib.Forms.FormKind.NewRecord) return;
        if (session.RecordType is not { } recordType) return;
        if (session.ViewModel is null)
        {
            if (session.Section is null) return;
            session.ViewModel = Services.Forms.NewRecordViewModelFactory.Create(
                recordType, session.Section, session.DocumentType);
        }

        var page = new Views.Forms.NewRecordPage();
        page.Bind(recordType, session.ViewModel);
        // The page is stored before the push, so FlushPendingInput and FocusFirstField reach it at
        // once.
        _activeNewRecordPage = page;

        // Disable adding records while the form page is pushed.
        ItemsPane.SetAddRecordInteractionEnabled(false);

        // Push the sub-page onto this page's own navigation stack, not modally.
        Navigation.PushAsync(page, animated: false);
    }

    /// <summary>
    /// IFormPresenter.Dismiss(session, reason). Pops the New-Record sub-page unless the
    /// page was destroyed; in every case the presenter reference clears.
    /// </summary>
    void Services.Forms.IFormPresenter.Dismiss(Services.Forms.FormSession session, Services.Forms.FormDismissReason reason)
    {
        if (session.Kind != ItemDataLib.Forms.FormKind.NewRecord) return;
        // Any NewRecord session clears the active page. The session is not matched against the one
        // presented.
        _activeNewRecordPage = null;

        // Re-enable adding records now that the form page is gone.
        ItemsPane.SetAddRecordInteractionEnabled(true);

        // A destroyed page is already off the stack, so only the other reasons pop it.
        if (reason != Services.Forms.FormDismissReason.Destroyed)
            Navigation.PopAsync(animated: false);
    }

    /// <summary>
    /// IFormPresenter.FlushPendingInput(session). Forwards to the active New-Record page.
    /// </summary>
    void Services.Forms.IFormPresenter.FlushPendingInput(Services.Forms.FormSession session)
    {
        _activeNewRecordPage?.FlushPendingInput();
    }

    /// <summary>
    /// IFormPresenter.FocusFirstField(session). Focuses the first field of the active
    /// New-Record page; a no-op when the active page is gone.
    /// </summary>
    void Services.Forms.IFormPresenter.FocusFirstField(Services.Forms.FormSession session)
    {
        _activeNewRecordPage?.FocusFirstField();
    }

    Task Services.Forms.IFormPresenter.RevealAfterSaveAsync(Services.Forms.FormSession session, Services.Forms.FormSaveResult result)
        => RevealNewRecordSavedAsync(session, result);

    void Services.Forms.IFormPresenter.RestoreFocusToOrigin(Services.Forms.FormSession session)
    {
        // No-op for New-Record.
    }

    /// <summary>
    /// Reveal the just-saved record once the form has cleared, with
    /// filter-aware orchestration.
    /// </summary>
    private async Task RevealNewRecordSavedAsync(Services.Forms.FormSession session, Services.Forms.FormSaveResult result)
    {
        // Without a saved GUID nothing is reloaded or highlighted.
        if (result.SavedGuid is not { } savedGuid) return;
        // The reload comes first, so the new record can be found in Items.
        await viewModel.ReloadAsync();

        var saved = viewModel.Items.FirstOrDefault(i => i.GUID == savedGuid);
        var queryActive = !string.IsNullOrEmpty(viewModel.Query);

        // Layout inputs are fixed for this single-pane page. Only list visibility and the search
        // query vary the decision.
        var action = ItemDataLib.Forms.PostSaveRevealDecision.Resolve(
            isCompact: true,
            panes: ItemDataLib.Layout.ContentPaneCount.Single,
            isListAvailable: true,
            isVisibleInList: saved is not null,
            hasSearchQuery: queryActive);

        if (action == ItemDataLib.Forms.PostSaveAction.ClearSearchThenHighlight)
        {
            // Clear query THEN reload — read the live `Items`, not a snapshot.
            ItemsPane.ClearSearchQuery();
            await viewModel.ReloadAsync();
            // Even after clearing the search, the record may still be absent, and then nothing is
            // highlighted.
            saved = viewModel.Items.FirstOrDefault(i => i.GUID == savedGuid);
        }

        if (saved is null) return;
        ItemsPane.ScrollToAndHighlight(saved);
    }

    /// <summary>
    /// Enables or disables the FAB and the search.
    /// </summary>
    internal void ShowFabButton(bool bShow)
    {
        try
        {
            if (viewModel is null) return;
            // This changes IsEnabled, unlike SetFabButtonVisible. A disabled FAB stays visible and
            // still counts as visible for the shimmer.
            FabButton.IsEnabled = bShow;
            ItemsPane.SetSearchEnabled(bShow);
        }
        catch (Exception ex)
        {
        }
    }
}
