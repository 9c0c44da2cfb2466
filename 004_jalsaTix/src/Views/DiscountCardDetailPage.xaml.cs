/*
 * Shows one discount card read-only, with back, edit and delete actions, and hosts that card's
 * edit form. Edit sends a request to InlineFormCoordinator naming this page as the form's
 * presenter. Present pushes a NewRecordPage bound to a cloned card, and Dismiss pops it. After a
 * save, RevealAfterSaveAsync reloads the card by its saved GUID and rebinds the title and content.
 * Quick-access mode hides the edit and delete buttons.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using jalsaTix.Views.Forms;

namespace jalsaTix.Views;

public partial class DiscountCardDetailPage : ContentPage, jalsaTix.Services.Forms.IFormPresenter
{
    /// <summary>
    /// Not readonly because RevealAfterSaveAsync swaps in the reloaded card, so later delete and
    /// barcode actions use the saved data.
    /// </summary>
    private DiscountCard _card;
    private readonly bool _isQuickAccess;

    // The edit form page pushed while the card's EDIT form is open.
    private NewRecordPage _activeFormPage;

    public DiscountCardDetailPage(DiscountCardDetailViewModel viewModel, bool isQuickAccess = false)
    {
        InitializeComponent();
        _card = viewModel.Item;
        _isQuickAccess = isQuickAccess;

        RecordContent.Compact = true;
        RecordContent.Bind(_card);
        RecordContent.ShowToCashierRequested += OnShowToCashierRequested;

        TitleLabel.Text = _card.Text;
        // Hidden in quick access; OnEditClicked also checks the flag, so edit cannot start through
        // another path.
        EditButton.IsVisible = !isQuickAccess;
        MoreButton.IsVisible = !isQuickAccess;
        EditButton.IsEnabled = true;

		AutomationNameHelper.SetName(BackButton, AppResource.NavigateBack);
		AutomationNameHelper.SetName(EditButton, AppResource.CardEdit);
		AutomationNameHelper.SetName(MoreButton, AppResource.RowActionsMenu);
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// The content pane gets the page's appearing and disappearing events from here.
		RecordContent.OnPaneAppearing();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		RecordContent.OnPaneDisappearing();
	}

    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void OnEditClicked(object sender, EventArgs e)
    {
        if (_isQuickAccess)
            return;

        // The card's category is looked up by CategoryGUID so the edit request carries it.
        Category cat = await BaseViewModel.SharedDataStore.GetCategoryAsync(_card.CategoryGUID);
        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            ItemDataLib.Forms.FormKind.EditRecord, ItemDataLib.Forms.RecordType.DiscountCard, cat,
            _card, FormOrigin.RecordEditButton, this, this, null, null));
    }

    void jalsaTix.Services.Forms.IFormPresenter.Present(jalsaTix.Services.Forms.FormSession session)
    {
        var card = session.Record as DiscountCard;
        if (session.Kind != ItemDataLib.Forms.FormKind.EditRecord || card == null)
            return;

        // A view model already on the session is reused. Otherwise the form edits a clone, so the
        // shown card stays unchanged until a save reloads it.
        session.ViewModel ??= new DiscountCardDetailViewModel((DiscountCard)card.Clone(), true, session.Section);
        var page = new NewRecordPage();
        page.Bind(ItemDataLib.Forms.RecordType.DiscountCard, session.ViewModel);
        _activeFormPage = page;
        // Not awaited. The page is kept in _activeFormPage so the flush and focus calls can reach
        // it.
        Navigation.PushAsync(page, animated: false);
    }

    void jalsaTix.Services.Forms.IFormPresenter.Dismiss(jalsaTix.Services.Forms.FormSession session, jalsaTix.Services.Forms.FormDismissReason reason)
    {
        if (session.Kind != ItemDataLib.Forms.FormKind.EditRecord)
            return;

        // Cleared first, so FlushPendingInput and FocusFirstField do nothing once the form is
        // gone.
        _activeFormPage = null;
        // With reason Destroyed no pop is issued; every other reason pops the form page.
        if (reason != jalsaTix.Services.Forms.FormDismissReason.Destroyed)
            Navigation.PopAsync(animated: false);
    }

    void jalsaTix.Services.Forms.IFormPresenter.FlushPendingInput(jalsaTix.Services.Forms.FormSession session)
        => _activeFormPage?.FlushPendingInput();

    void jalsaTix.Services.Forms.IFormPresenter.FocusFirstField(jalsaTix.Services.Forms.FormSession session)
        => _activeFormPage?.FocusFirstField();

    async Task jalsaTix.Services.Forms.IFormPresenter.RevealAfterSaveAsync(jalsaTix.Services.Forms.FormSession session, jalsaTix.Services.Forms.FormSaveResult result)
    {
        // With no saved GUID, or no card found for it, the shown card is left as it was.
        if (result.SavedGuid is not string guid)
            return;
        var updated = await BaseViewModel.SharedDataStore.GetDiscountCardAsync(guid);
        if (updated == null)
            return;

        _card = updated;
        TitleLabel.Text = updated.Text;
        RecordContent.Bind(updated);
    }

    void jalsaTix.Services.Forms.IFormPresenter.RestoreFocusToOrigin(jalsaTix.Services.Forms.FormSession session)
    {
    }

    private async void OnMoreClicked(object sender, EventArgs e)
    {
        bool confirm = await FormDialogService.ConfirmAsync(this,
            AppResource.ItemDeleteTitle,
            AppResource.ItemDeleteQ,
            AppResource.ItemDeleteOK,
            AppResource.ItemDeleteCancel);

        if (!confirm)
            return;

		// Deletion runs through a new view model wrapping the current card, and the page closes
		// afterwards.
		var viewModel = new DiscountCardDetailViewModel(_card, false, null);
        await viewModel.RemoveItem();
        await Navigation.PopAsync();
    }

    private async void OnShowToCashierRequested(object sender, EventArgs e)
    {
        // All exceptions are caught because an exception from an async void handler would reach
        // the app. Analytics is recorded only after the modal push succeeds.
        try
        {
            // Create a full-screen barcode page for the barcode display
            var cashierViewModel = new DiscountCardDetailViewModel(_card, false, null);
            var barcodeFullscreenPage = new BarcodeFullscreenPage(_card, cashierViewModel);

            // Push using modal navigation without animation
            await Navigation.PushModalAsync(barcodeFullscreenPage, false);
            AnalyticsService.TrackBarcodeDisplayed();
        }
        catch (Exception)
        {
            // If modal presentation fails, we can't show the barcode
            // The user will remain on the DiscountCardDetailPage
        }
    }
}
