/*
 * Shows one TOTP account on a full-screen page and hosts the inline editor for that account. While
 * visible, the page listens to TotpDataEvents and closes itself once its account is missing or
 * deleted from the shared store. Edit takes a snapshot of the active accounts and then asks
 * InlineFormCoordinator to open a form. The coordinator calls back through IFormPresenter to push
 * a NewRecordPage over this page, to dismiss it, and after a save to rebind the details to the
 * stored item. CloseAsync keeps every close path from popping twice or popping another page.
 */
namespace jalsaTix.Views.CardsTotp;

using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.Forms;
using jalsaTix.Views.ItemViews;

/// <summary>
/// Detail screen for the TOTP tab: a full-screen panel with the issuer title, the item details,
/// and Back / Edit / More actions.
/// </summary>
public partial class TotpDetailsPage : ContentPage, IFormPresenter
{
    /// <summary>
    /// Replaced after a save, so later menu actions, deletes and data-change checks use the stored
    /// item.
    /// </summary>
    private TotpRowViewModel _row;
    /// <summary>
    /// Set when a pop starts, so a second Back, delete or data-change event cannot pop a page
    /// again.
    /// </summary>
    private bool _isClosing;
    private NewRecordPage? _activeFormPage;
    /// <summary>
    /// Handed to the form view model in Present and cleared on every handled dismiss.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<ExistingTotpAccount>? _existingAccounts;

    public TotpDetailsPage(TotpRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        this.InitializeComponent();
        _row = row;
        this.TitleLabel.Text = row.Issuer;
        this.DetailsContent.Bind(row);
        AutomationNameHelper.SetName(this.BackButton, AppResource.NavigateBack);
        AutomationNameHelper.SetName(this.EditButton, AppResource.MenuEditItem);
        AutomationNameHelper.SetName(this.MoreButton, AppResource.RowActionsMenu);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        TotpDataEvents.Changed += this.OnTotpDataChanged;
        // OnDisappearing releases DetailsContent, so when the page comes back (for example after
        // the editor pops) it is bound again here.
        if (this.DetailsContent.Details is null)
        {
            this.DetailsContent.Bind(_row);
        }

        // Raises the shared clock at once on each appearance.
        TotpClock.Current.RaiseNow();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with the subscription in OnAppearing, so the handler is attached only while the
        // page is visible and never twice.
        TotpDataEvents.Changed -= this.OnTotpDataChanged;
        this.DetailsContent.Release();
    }

    private async void OnBackClicked(object? sender, System.EventArgs e)
    {
        await this.CloseAsync();
    }

    private async void OnEditClicked(object? sender, System.EventArgs e)
    {
        // Snapshot every existing account once for this edit session. Re-captured on each edit open.
        var snapshot = await BaseViewModel.SharedDataStore.GetActiveTotpItemsAsync().ConfigureAwait(true);
        // A null store result leaves the snapshot null. Null issuer, text or secret values become
        // empty strings.
        _existingAccounts = snapshot?
            .Select(t => new ExistingTotpAccount(
                t.GUID,
                t.Issuer ?? string.Empty,
                t.Text ?? string.Empty,
                t.Secret ?? string.Empty))
            .ToArray();

        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.EditRecord,
            RecordType.Totp,
            Section: null,
            Record: _row.Item,
            Origin: FormOrigin.SidePanelEditButton,
            Presenter: this,
            Host: this)).ConfigureAwait(true);
    }

    private async void OnMoreClicked(object? sender, System.EventArgs e)
    {
        var action = await ActionMenuPresenter.ShowAsync(this.MoreButton, TotpMenuActions.ForPanel(_row.IsKeyValid))
            .ConfigureAwait(true);
        // Export leaves the page open. Delete closes the page only when the flow returns true, and
        // any other action does nothing.
        if (action == ItemAction.ExportQr)
        {
            await TotpExportService.ExportAsync(this, _row, this.MoreButton).ConfigureAwait(true);
            return;
        }

        if (action == ItemAction.Delete && await TotpDeleteFlow.ConfirmAndDeleteAsync(this, _row).ConfigureAwait(true))
        {
            await this.CloseAsync();
        }
    }

    // --- IFormPresenter: the inline TOTP editor pushed over this screen ---

    void IFormPresenter.Present(FormSession session)
    {
        // Only an edit of a TOTP record carried as a TOTPItem is handled here.
        if (session.Kind != FormKind.EditRecord
            || session.RecordType != RecordType.Totp
            || session.Record is not TOTPItem item)
        {
            return;
        }

        // Draft clone, never the item being mirrored by DetailsContent. The account snapshot
        // captured at edit-open rides along with it.
        session.ViewModel ??= new TotpFormViewModel((TOTPItem)item.Clone(), _existingAccounts);
        // A session that already holds a view model keeps it, so its draft and snapshot carry
        // over.
        var editor = new NewRecordPage();
        editor.Bind(RecordType.Totp, session.ViewModel);
        _activeFormPage = editor;
        // The kept editor reference lets FlushPendingInput and FocusFirstField reach the open
        // form.
        this.Navigation.PushAsync(editor, animated: false);
    }

    void IFormPresenter.Dismiss(FormSession session, FormDismissReason reason)
    {
        if (session.Kind != FormKind.EditRecord || session.RecordType != RecordType.Totp)
        {
            return;
        }

        // A Moved dismissal keeps the view model alive. Every other reason disposes it if it
        // implements IDisposable.
        if (reason != FormDismissReason.Moved)
        {
            (session.ViewModel as System.IDisposable)?.Dispose();
        }

        _activeFormPage = null;
        _existingAccounts = null;
        // A Destroyed dismissal skips the pop. Every other reason removes the editor from the
        // stack.
        if (reason != FormDismissReason.Destroyed)
        {
            this.Navigation.PopAsync(animated: false);
        }
    }

    void IFormPresenter.FlushPendingInput(FormSession session)
    {
        _activeFormPage?.FlushPendingInput();
    }

    void IFormPresenter.FocusFirstField(FormSession session)
    {
        _activeFormPage?.FocusFirstField();
    }

    async Task IFormPresenter.RevealAfterSaveAsync(FormSession session, FormSaveResult result)
    {
        // With no saved guid, or with a saved item that is missing or deleted, the current details
        // stay as they are.
        var savedGuid = result.SavedGuid;
        if (savedGuid is null)
        {
            return;
        }

        var saved = await BaseViewModel.SharedDataStore.GetTOTPItemAsync(savedGuid).ConfigureAwait(true);
        if (saved is null || !UniDataStore.IsNotDeletedItem(saved))
        {
            return;
        }

        // Builds a new row from the stored item, keeps the old Presentation, and rebinds the title
        // and details.
        _row = new TotpRowViewModel(saved, _row.Presentation);
        this.TitleLabel.Text = _row.Issuer;
        this.DetailsContent.Bind(_row);
    }

    void IFormPresenter.RestoreFocusToOrigin(FormSession session)
    {
        // The bool result of Focus is discarded.
        _ = this.EditButton.Focus();
    }

    private async void OnTotpDataChanged(object? sender, System.EventArgs e)
    {
        // Only a missing or deleted item closes the page. Any other change leaves the page as it
        // is. The close runs on the main thread.
        var fresh = await BaseViewModel.SharedDataStore.GetTOTPItemAsync(_row.Guid).ConfigureAwait(true);
        if (fresh is null || !UniDataStore.IsNotDeletedItem(fresh))
        {
            await MainThread.InvokeOnMainThreadAsync(this.CloseAsync).ConfigureAwait(false);
        }
    }

    private async Task CloseAsync()
    {
        // Returns when a close is already under way or when this page is not on top, for example
        // while the editor is still pushed over it.
        if (_isClosing || this.Navigation.NavigationStack.LastOrDefault() != this)
        {
            return;
        }

        _isClosing = true;
        await this.Navigation.PopAsync();
    }
}
