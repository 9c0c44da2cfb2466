using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.Popups;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.TotpAddImport;

/// <summary>
/// Ways into a new TOTP entry: the add form (button, FAB, dropped image, deep link), the
/// Google Authenticator import (info popup, then a scan of the transfer QR) and the import page
/// for the accounts of a transfer link.
/// </summary>
public static class TotpAddImportService
{
    /// <summary>
    /// Opens an empty TOTP form on the host; without the TOTP feature the subscription offer is
    /// shown instead.
    /// </summary>
    public static async Task AddTotpAsync(Page host)
    {
        if (!Features.IsAvailableTOTP())
        {
            await SubscriptionView.CheckAndShowSubscription(host);
            return;
        }

        await OpenNewFormAsync(host, AddOrigin(host));
    }

    /// <summary>
    /// Opens a new TOTP form through the form coordinator, with the given values filled in
    /// (see <see cref="TotpFormViewModel.ToPrefill"/>). A host that cannot present forms opens
    /// nothing.
    /// </summary>
    public static async Task OpenNewFormAsync(Page host, FormOrigin origin,
        IReadOnlyDictionary<string, string>? prefill = null)
    {
        if (host is not IFormPresenter presenter)
            return;

        await InlineFormCoordinator.Current.RequestOpenAsync(new FormOpenRequest(
            FormKind.NewRecord, RecordType.Totp, null, null, origin, presenter, host, prefill));
    }

    /// <summary>
    /// Shows how to export from Google Authenticator; "Start scan" opens the scanner for the
    /// transfer QR.
    /// </summary>
    public static async Task ImportFromGoogleAsync(Page page)
    {
        if (!Features.IsAvailableTOTP())
        {
            await SubscriptionView.CheckAndShowSubscription(page);
            return;
        }

        var popup = new ImportGoogleInfoPopup();
        popup.StartScanningRequested += async (_, _) =>
        {
            await popup.CloseAsync();
            await ScanTransferCodeAsync(page);
        };
        page.ShowPopup(popup);
    }

    /// <summary>
    /// Shows the import page for the accounts of a Google Authenticator transfer link; the page is
    /// closed once it reports the import done.
    /// </summary>
    public static void StartImportFlow(Page host, List<ImportedTotpEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(host);

        var importPage = new ImportTOTPPage(entries, false);
        var modal = new NavigationPage(importPage);
        EventHandler<int>? handler = null;
        handler = (_, _) =>
        {
            // ImportCompleted is static: the handler detaches on its first call.
            ImportTOTPPage.ImportCompleted -= handler;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (host.Navigation.ModalStack.Contains(modal))
                    await host.Navigation.PopModalAsync(false);
            });
        };
        ImportTOTPPage.ImportCompleted += handler;
        _ = host.Navigation.PushModalAsync(modal, false);
    }

    /// <summary>The tab page adds from its floating button, the adaptive shell from its add button.</summary>
    private static FormOrigin AddOrigin(Page host) => host is TOTPPage ? FormOrigin.TotpAddFab : FormOrigin.TotpAddButton;

    private static Task ScanTransferCodeAsync(Page page)
    {
        var scanPage = new TotpScanPage(TotpScanPageMode.Full)
        {
            ResultHandler = async (result, fromClipboard) =>
            {
                TotpScanStep step = TotpScanFlow.Interpret(result, fromClipboard);
                // A message keeps the scanner open and is shown there.
                if (step.Kind == TotpScanStepKind.Message)
                    return step.Message;
                if (step.Kind == TotpScanStepKind.Silent)
                    return null;

                await page.Navigation.PopModalAsync(false);
                if (step.Kind == TotpScanStepKind.Migration)
                {
                    string? notice = TotpScanFlow.StartMigrationImport(page, step.MigrationUri!);
                    if (notice is not null)
                        await FormDialogService.ShowMessageAsync(page, string.Empty, notice);
                }
                else
                {
                    // A single account's code is added through the form like any scanned code.
                    await OpenNewFormAsync(page, AddOrigin(page), TotpFormViewModel.ToPrefill(step.Account!));
                }
                return null;
            }
        };
        return page.Navigation.PushModalAsync(scanPage, false);
    }
}
