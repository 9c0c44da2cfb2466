/*
 * Runs the TOTP list page and ties together a view model, an auth button controller and a shimmer
 * service, all created in the constructor. It recolors the title and refreshes the subscription
 * name whenever a subscription event fires or the page appears. As a form presenter it pushes a
 * NewRecordPage for new or edited TOTP records and pops it on dismiss. A tap on the floating
 * button adds a TOTP. A long press opens an animated menu with add and Google import actions, and
 * the _isFabMenuOpen and _isLongPressTriggered flags keep those handlers consistent.
 */
using System;
using Microsoft.Maui.Controls;
using jalsaTix.ViewModels;
using jalsaTix.Models;
using jalsaTix.Resources;
using CommunityToolkit.Maui.Views;
using System.Net.Http;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Models;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;
using Microsoft.Maui.Platform;
using CommunityToolkit.Maui.Storage;
using jalsaTix.Services.GoogleAuth;
using jalsaTix.Subscriptions;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.Services.TotpAddImport;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Services.Auth;
using jalsaTix.Views.Forms;

namespace jalsaTix.Views;

public partial class TOTPPage : ContentPage, IFormPresenter, ISubscriptionPage, IAuthButtonHost
{
    /// <summary>
    /// Page of the currently open form. Present sets it and Dismiss clears it, so FlushPendingInput
    /// and FocusFirstField do nothing when no form is open.
    /// </summary>
    private NewRecordPage? _activeFormPage;
    /// <summary>
    /// Starts completed, so WaitFormPushedAsync returns at once before any form is presented.
    /// Present replaces it with the pending push so callers can await the navigation.
    /// </summary>
    private Task _formPushTask = Task.CompletedTask;
    private TOTPPageViewModel _viewModel;
    private AuthButtonController? _authController;

    /// <summary>
    /// True while the menu is shown. Both async menu methods check it first, so repeated calls do
    /// nothing, and a tap while it is set closes the menu instead of adding.
    /// </summary>
    private bool _isFabMenuOpen;
    /// <summary>
    /// Set by a long press so that the tap-completed event from the same gesture is swallowed once.
    /// It is cleared by that tap or by CloseFabMenu.
    /// </summary>
    private bool _isLongPressTriggered;

    public AuthButtonController? AuthController => _authController;

    private ShimmerAnimationService? _shimmerService;
    internal Task WaitFormPushedAsync() => _formPushTask;

    void IFormPresenter.Present(FormSession session)
    {
        // Only NewRecord or EditRecord sessions for TOTP records are handled here, and every other
        // session returns untouched.
        if (session.Kind is not (FormKind.NewRecord or FormKind.EditRecord) ||
            session.RecordType != RecordType.Totp)
            return;

        // An existing view model is reused. Otherwise an edit session whose record is a TOTPItem
        // gets an edit model built on totp.Clone() rather than the listed item itself. Anything
        // else, including an edit whose record is not a TOTPItem, gets a new-record model. Both
        // kinds receive AllItems.
        session.ViewModel ??= session.Kind == FormKind.EditRecord && session.Record is TOTPItem totp
            ? NewRecordViewModelFactory.CreateTotpEdit((TOTPItem)totp.Clone(), _viewModel.AllItems)
            : NewRecordViewModelFactory.CreateTotp(_viewModel.AllItems);

        _activeFormPage = new NewRecordPage();
        _activeFormPage.Bind(RecordType.Totp, session.ViewModel);
        // The push runs without animation, and its task is kept rather than awaited.
        _formPushTask = Navigation.PushAsync(_activeFormPage, false);
    }

    void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
    {
        if (session.Kind is not (FormKind.NewRecord or FormKind.EditRecord) ||
            session.RecordType != RecordType.Totp)
            return;

        // For Moved the view model is left undisposed. Any other reason disposes it if it
        // implements IDisposable.
        if (reason != FormDismissReason.Moved)
            (session.ViewModel as IDisposable)?.Dispose();
        _activeFormPage = null;

        // For Destroyed no pop is issued. Otherwise the form page is popped without animation and
        // the task is discarded.
        if (reason != FormDismissReason.Destroyed)
            _ = Navigation.PopAsync(false);
    }

    void IFormPresenter.FlushPendingInput(FormSession session) => _activeFormPage?.FlushPendingInput();
    void IFormPresenter.FocusFirstField(FormSession session) => _activeFormPage?.FocusFirstField();
    /// <summary>
    /// Completes immediately, since this presenter has nothing to reveal after a save and no focus
    /// to restore.
    /// </summary>
    Task IFormPresenter.RevealAfterSaveAsync(FormSession session, FormSaveResult result) => Task.CompletedTask;
    void IFormPresenter.RestoreFocusToOrigin(FormSession session) { }

    public TOTPPage()
    {
        // Hides both the Shell and the NavigationPage bars, so no system bar appears whichever
        // container hosts the page.
        Microsoft.Maui.Controls.Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);

        Loaded += TOTPPage_Loaded;

        InitializeComponent();

        // This line and the controller setup below rely on named elements that InitializeComponent
        // creates, so they must follow it.
        TotpPane.Host = this;

        // The controller receives this page, a "TOTPPage" tag and two callbacks: SetAuthLoading
        // toggles the spinner and UpdateAuthButtonUi redraws the button from an AuthUiState.
        _authController = new AuthButtonController(
            this,
            "TOTPPage",
            SetAuthLoading,
            UpdateAuthButtonUi);

        BindingContext = _viewModel = new TOTPPageViewModel();

        _viewModel.ExecuteResultEvent += ResultLoadItemsCommand;

        Subscriptions.Subscriptions.Instance.EventSubscriptionSuccess += OnEventSubscriptionSuccess;
        Subscriptions.Subscriptions.UpdateSubscription += Subscriptions_UpdateSubscription;

        // The service is given the names of the overlay and gradient elements plus a predicate
        // reporting whether a subscription is active.
        _shimmerService = new ShimmerAnimationService(
            this,
            "FabShimmerOverlay",
            "FabShimmerGradient",
            () => Subscriptions.Subscriptions.Instance.IsSubscriptionActive());

        // Sets the initial title color and button state on the main thread, clearing the loading
        // state before the refresh is awaited.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            lblJalsaTix.TextColor = Subscriptions.Subscriptions.Instance.IsSubscriptionActive() ? Colors.Goldenrod : Colors.White;
            _viewModel.SubscriptionNameChanged();
            _authController.SetAuthButtonLoading(false);
            await _authController.UpdateAuthButtonAsync();
        });
    }

    private void TOTPPage_Loaded(object? sender, EventArgs e)
    {
        // Shimmer starts only when the floating button is visible and the overlay already has a
        // native view, using a 1000 initial delay and intervals between 7000 and 10000.
        if (FabButton.IsVisible && _shimmerService != null)
        {
            if (FabShimmerOverlay?.Handler?.PlatformView != null)
            {
                try
                {
                    _shimmerService.Start(
                        initialDelay: 1000,
                        minInterval: 7000,
                        maxInterval: 10000);
                }
                catch (Exception ex)
                {
                }
            }
        }
    }

    /// <summary>
    /// Posts the title recolor and the subscription-name refresh to the main thread, where UI
    /// properties are set.
    /// </summary>
    private void OnEventSubscriptionSuccess(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lblJalsaTix.TextColor = Subscriptions.Subscriptions.Instance.IsSubscriptionActive() ? Colors.Goldenrod : Colors.White;
            _viewModel.SubscriptionNameChanged();
        });
    }

    /// <summary>
    /// Same body as OnEventSubscriptionSuccess, reacting to the static UpdateSubscription event
    /// instead.
    /// </summary>
    private void Subscriptions_UpdateSubscription(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            lblJalsaTix.TextColor = Subscriptions.Subscriptions.Instance.IsSubscriptionActive() ? Colors.Goldenrod : Colors.White;
            _viewModel.SubscriptionNameChanged();
        });
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        AnalyticsService.TrackTOTPPage();

        // Goldenrod when a subscription is active and White otherwise, the same rule the
        // constructor and the event handlers apply.
        lblJalsaTix.TextColor = Subscriptions.Subscriptions.Instance.IsSubscriptionActive() ? Colors.Goldenrod : Colors.White;

        _viewModel.SubscriptionNameChanged();

        TotpPane.OnPaneAppearing();            
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Resets the menu instantly without animation, so the page shows again with the menu
        // closed.
        CloseFabMenu();

        _shimmerService?.Stop();

        // Removes the error handler that OnSubscriptionClicked or OnSelectSubscriptionPopup may
        // have added.
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;

        TotpPane.OnPaneDisappearing();    
    }

    private void ResultLoadItemsCommand()
    {
    }

    /// <summary>
    /// The shimmer in TOTPPage_Loaded starts only while this button is visible.
    /// </summary>
    internal void SetFabButtonVisible(bool visible)
    {
        FabButton.IsVisible = visible;
    }

    internal void UpdateAuthButtonState()
    {
        // An auth in progress has its loading state cleared before the button refresh is started.
        if (_authController.IsAuthInProgress)
            _authController.SetAuthButtonLoading(false);
        _authController.UpdateAuthButtonAsync();
    }

    private async void OnAuthClicked(object? sender, TappedEventArgs e)
        => await _authController.OnAuthClickedAsync();

    private void SetAuthLoading(bool isLoading)
    {
        TotpAuthLoadingView.IsVisible = isLoading;
        TotpAuthLoadingView.IsRunning = isLoading;
    }

    /// <summary>
    /// The login view shows when not authenticated and the connected view otherwise. An
    /// authenticated button has no border, and an unauthenticated one gets a 1-wide gold or white
    /// stroke depending on subscription state.
    /// </summary>
    private Task UpdateAuthButtonUi(AuthUiState state)
    {
        bool isAuthenticated = state.IsAuthenticated;

        TotpAuthLoginView.IsVisible = !isAuthenticated;
        TotpAuthConnectedView.IsVisible = isAuthenticated;

        if (isAuthenticated)
        {
            TotpAuthBorder.StrokeThickness = 0;
        }
        else
        {
            bool isSubscriptionActive = Subscriptions.Subscriptions.Instance.IsSubscriptionActive();
            TotpAuthButtonLabel.TextColor = isSubscriptionActive ? Colors.Goldenrod : Colors.White;
            TotpAuthBorder.Stroke = isSubscriptionActive ? Brush.Goldenrod : Brush.White;
            TotpAuthBorder.StrokeThickness = 1;
        }

        if (isAuthenticated)
        {
            // Email accounts use bundled logo and avatar images. Other accounts count as Google
            // when IsGoogle is set and VK ID otherwise, and take the photo cached for that
            // provider.
            if (state.IsEmail)
            {
                TotpAuthSystemLogoImage.Source = ImageSource.FromFile("talvetec_logo_badge.png");
                TotpAuthConnectedImage.Source = ImageSource.FromFile("talvetec_account_avatar.png");
            }
            else
            {
                string photoUrl = state.IsGoogle
                    ? GoogleUserInfoService.GetCachedPhotoUrl()
                    : Services.VKIDAuth.VKIDUserInfoStorage.GetCachedPhotoUrl();

                TotpAuthSystemLogoImage.Source = state.IsGoogle
                    ? ImageSource.FromFile("google_icon.png")
                    : ImageSource.FromFile("vk_id_logo_white.png");

                // A null, empty or whitespace cached URL falls back to the placeholder image; any
                // other value is loaded as a URI.
                TotpAuthConnectedImage.Source = string.IsNullOrWhiteSpace(photoUrl)
                    ? ImageSource.FromFile("person_placeholder_white.png")
                    : ImageSource.FromUri(new Uri(photoUrl));
            }
        }
        return Task.CompletedTask;
    }

    private async void FabButton_TouchCompleted(object? sender, CommunityToolkit.Maui.Core.TouchGestureCompletedEventArgs e)
    {            
        // Если было долгое нажатие, игнорируем одиночный тап
        if (_isLongPressTriggered)
        {
            _isLongPressTriggered = false;
            return;
        }

        // A tap while the menu is open only closes it and does not start an add.
        if (_isFabMenuOpen)
        {
            await CloseFabMenuAsync();
            return;
        }

        await AddTotpAsync();
    }

    private async void FabButton_LongPressCompleted(object? sender, CommunityToolkit.Maui.Core.LongPressCompletedEventArgs e)
    {
        // For example, a long press sets this flag and opens the menu, the tap-completed event
        // that follows clears it and returns, and the menu stays open.
        _isLongPressTriggered = true;
        BaseViewModel.SafeVibrate();
        await OpenFabMenuAsync();
    }

    private async void FabMenuOverlay_Tapped(object? sender, TappedEventArgs e)
    {
        await CloseFabMenuAsync();
    }

    /// <summary>
    /// Awaiting the close first lets the menu finish its animation before the add flow starts.
    /// </summary>
    private async void FabAddTotp_Tapped(object? sender, TappedEventArgs e)
    {
        await CloseFabMenuAsync();
        await AddTotpAsync();
    }

    private async void FabImportGoogle_Tapped(object? sender, TappedEventArgs e)
    {
        await CloseFabMenuAsync();
        await TotpAddImportService.ImportFromGoogleAsync(this);
    }

    private async Task OpenFabMenuAsync()
    {
        if (_isFabMenuOpen)
            return;

        // Set before any await, so a second call during the animations returns at the guard above.
        _isFabMenuOpen = true;
        AnalyticsService.TrackEvent("fabmenu_opened_totp");

        FabMenuOverlay.IsVisible = true;
        FabMenuContainer.IsVisible = true;

        await FabIcon.RotateTo(45, 200, Easing.CubicOut);            

        // Both items start 50 units low and transparent. The add item then slides up and fades in
        // over 200 ms, and only after it finishes does the import item do the same. With the 200
        // ms rotation that makes roughly 600 ms in total.
        FabMenuAddTotp.TranslationY = 50;
        FabMenuAddTotp.Opacity = 0;
        FabMenuImportGoogle.TranslationY = 50;
        FabMenuImportGoogle.Opacity = 0;

        var task1 = FabMenuAddTotp.TranslateTo(0, 0, 200, Easing.CubicOut);
        var fade1 = FabMenuAddTotp.FadeTo(1, 200);

        var delayTask = Task.WhenAll(task1, fade1);
        await delayTask;

        var task4 = FabMenuImportGoogle.TranslateTo(0, 0, 200, Easing.CubicOut);
        var fade4 = FabMenuImportGoogle.FadeTo(1, 200);

        var task5 = Task.WhenAll(task4, fade4);
        await task5;            
    }

    private async Task CloseFabMenuAsync()
    {
        if (!_isFabMenuOpen)
            return;

        // Cleared before the awaits so that a re-entrant call returns early.
        _isFabMenuOpen = false;

        await FabIcon.RotateTo(0, 200, Easing.CubicOut);

        // Both items slide down 30 and fade out together in 150 ms. The overlay and container are
        // hidden only after all four animations finish.
        var task1 = FabMenuAddTotp.TranslateTo(0, 30, 150, Easing.CubicIn);
        var fade1 = FabMenuAddTotp.FadeTo(0, 150);

        var task2 = FabMenuImportGoogle.TranslateTo(0, 30, 150, Easing.CubicIn);
        var fade2 = FabMenuImportGoogle.FadeTo(0, 150);

        await Task.WhenAll(task1, fade1, task2, fade2);

        FabMenuOverlay.IsVisible = false;
        FabMenuContainer.IsVisible = false;
    }

    /// <summary>
    /// Synchronous version of the close: it reaches the same hidden state without animating and
    /// puts both items back at the opening start position, 50 low and transparent.
    /// </summary>
    internal void CloseFabMenu()
    {
        _isFabMenuOpen = false;
        _isLongPressTriggered = false;

        FabIcon.Rotation = 0;
        FabMenuOverlay.IsVisible = false;
        FabMenuContainer.IsVisible = false;

        FabMenuAddTotp.Opacity = 0;
        FabMenuAddTotp.TranslationY = 50;
        FabMenuImportGoogle.Opacity = 0;
        FabMenuImportGoogle.TranslationY = 50;
    }

    internal Task AddTotpAsync() => TotpAddImportService.AddTotpAsync(this);

    /// <summary>
    /// Closes the current popup first, then subscribes the handlers and shows the subscription
    /// view. The handlers stay attached until billing init success or a subscription error fires,
    /// and either one removes both.
    /// </summary>
    internal async void OnSelectSubscriptionPopup(object? sender, EventArgs e)
    {
        await this.ClosePopupAsync();

        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;

        await SubscriptionView.CheckAndShowSubscription(this);
    }

    private async void OnSubscriptionClicked(object? sender, TappedEventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += OnEventSubscriptionError;

        await SubscriptionView.CheckAndShowSubscription(this);
    }

    private async void OnEventSubscriptionError(object? sender, EventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }

    private void OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e)
    {
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= OnEventSubscriptionError;
    }

    /// <summary>
    /// These explicit interface members forward to the private handlers, so ISubscriptionPage
    /// callers trigger the same unsubscription.
    /// </summary>
    void ISubscriptionPage.OnEventSubscriptionError(object? sender, EventArgs e) => OnEventSubscriptionError(sender, e);
    void ISubscriptionPage.OnEventInitBillingRuStoreSuccess(object? sender, EventArgs e) => OnEventInitBillingRuStoreSuccess(sender, e);
}
