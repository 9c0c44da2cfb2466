/*
 * Runs the toolbar's add, edit and delete actions for sections. Add is gated by the new-category
 * feature check. Edit and delete go through Resolve, which combines whether the section is
 * standard and whether it is locked into an availability outcome. Add and edit end by handing a
 * FormOpenRequest to the shared InlineFormCoordinator. Delete counts the section's records, asks
 * the user for a mode, runs the deletion behind a busy indicator, then closes matching forms and
 * raises list-refresh events. Each action receives a callback for the subscription offer instead
 * of showing the offer itself.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.ViewModels;

namespace jalsaTix.Services.Forms;

/// <summary>
/// Действия над разделами (создание, редактирование, удаление) из тулбара.
/// </summary>
public static class SectionCommandService
{
    /// <summary>Добавление: при недоступности лимита — предложение подписки.</summary>
    public static async Task AddAsync(
        IFormPresenter presenter,
        Page host,
        FormOrigin origin,
        Func<Task> showSubscriptionOfferAsync)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(showSubscriptionOfferAsync);

        // When the feature check fails, the offer is shown and no form request is made.
        if (!Features.IsAvailableNewCategory())
        {
            await showSubscriptionOfferAsync();
            return;
        }

        // The slot that EditAsync fills with the section stays null for a new section.
        var request = new FormOpenRequest(
            FormKind.NewSection, null, null, null, origin, presenter, host);
        await InlineFormCoordinator.Current.RequestOpenAsync(request);
    }

    /// <summary>Редактирование: только не-стандартный и не заблокированный раздел.</summary>
    public static async Task EditAsync(
        Category section,
        IFormPresenter presenter,
        Page host,
        FormOrigin origin,
        Func<Task> showSubscriptionOfferAsync)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(showSubscriptionOfferAsync);

        // Unavailable returns silently, while SubscriptionOffer shows the offer; both stop before
        // any form request is made.
        var availability = Resolve(SectionCommand.Edit, section);
        if (availability == SectionCommandAvailability.Unavailable)
            return;
        if (availability == SectionCommandAvailability.SubscriptionOffer)
        {
            await showSubscriptionOfferAsync();
            return;
        }

        var request = new FormOpenRequest(
            FormKind.EditSection, null, section, null, origin, presenter, host);
        await InlineFormCoordinator.Current.RequestOpenAsync(request);
    }

    /// <summary>Удаление: дочерние записи → выбор режима → очистка → UI-синхронизация.</summary>
    public static async Task DeleteAsync(
        Category section,
        UniDataStore dataStore,
        Page host,
        Func<Task> showSubscriptionOfferAsync)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(dataStore);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(showSubscriptionOfferAsync);

        // Same gating as editing, resolved for the Delete command.
        var availability = Resolve(SectionCommand.Delete, section);
        if (availability == SectionCommandAvailability.Unavailable)
            return;
        if (availability == SectionCommandAvailability.SubscriptionOffer)
        {
            await showSubscriptionOfferAsync();
            return;
        }

        // Record GUIDs are fetched before the dialog, so their count can be shown. The same list
        // is then reused for the deletion and for closing forms.
        var childGuids = await dataStore.GetItemGuidsForCategoryAsync(section.GUID);
        var choice = await FormDialogService.AskSectionDeleteAsync(host, section.Name, childGuids.Count);
        var mode = SectionDeleteDecision.ResolveMode(choice);
        // A choice that maps to no mode ends the action without deleting anything.
        if (mode is null)
            return;

        SectionDeleteResult result;
        // Any exception from the deletion is turned into Failed. The user then sees one error
        // message, and no forms are closed and no lists are refreshed.
        try
        {
            result = await FormDialogService.RunWithBusyIndicatorAsync(
                host,
                dataStore.DeleteSectionAsync(section.GUID, mode.Value, childGuids));
        }
        catch (Exception)
        {
            result = SectionDeleteResult.Failed;
        }

        if (result == SectionDeleteResult.Failed)
        {
            await FormDialogService.ShowMessageAsync(host, string.Empty, AppResource.SectionDeleteError);
            return;
        }

        // Record GUIDs are passed only when records were deleted with the section, so forms open
        // on those records close too. In other modes only the section form is matched.
        InlineFormCoordinator.Current.CloseSectionFormIfMatching(
            section.GUID,
            mode == SectionDeleteMode.SectionWithRecords ? childGuids : null);

        AnalyticsService.TrackCategoryDeleted();

        // Item lists are refreshed only when records were removed. The category list below is
        // refreshed after every successful deletion.
        if (mode == SectionDeleteMode.SectionWithRecords)
        {
            CategoryDetailViewModel.RaiseUpdateListItems(null);
        }

        CategoryDetailViewModel.RaiseUpdateListCategories(null);
    }

    /// <summary>
    /// The standard flag is derived from the section's GUID and Flag, and it is passed together
    /// with the lock state.
    /// </summary>
    private static SectionCommandAvailability Resolve(SectionCommand command, Category section) =>
        SectionCommandDecision.Resolve(
            command,
            SectionRules.IsStandard(section.GUID, section.Flag),
            section.IsLocked);
}
