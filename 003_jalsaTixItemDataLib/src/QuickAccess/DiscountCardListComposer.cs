using jalsaTix.ItemDataLib.Cards;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Сборка списка карточек скидок для быстрого доступа: фильтр удалённых, отбор по запросу, порядок и
/// проставление меток доступа. Оба пути (прямое чтение базы и чтение зеркала) зовут эту функцию,
/// передавая карточки в порядке Id. Поиск выполняется через <see cref="CardSearchFilter"/>.
/// </summary>
public static class DiscountCardListComposer
{
    /// <summary>
    /// Сборка списка из источника карточек `source`: фильтр удалённых, дополнительный фильтр `query`
    /// (<see langword="null"/> или пустой — без фильтра), необязательный порядок по имени
    /// (<paramref name="sortByName"/>, без учёта регистра, текущая культура), проставление замков.
    /// </summary>
    /// <param name="source">Источник карточек (путь чтения базы или зеркало).</param>
    /// <param name="query">Строка текста для фильтра (<see langword="null"/> или пустой — без фильтра).</param>
    /// <param name="sortByName">Следует ли изменить порядок по имени (false — сохранить порядок Id).</param>
    /// <param name="hasSubscription">Есть ли у пользователя платный тариф доступа.</param>
    /// <param name="freeLimit">Сколько первых карточек бесплатно.</param>
    /// <param name="storeNameResolver">Резолвер названия организации по идентификатору организации; <see langword="null"/> — поиск по названию организации не выполняется.</param>
    /// <returns>Отфильтрованный список с проставленными замками.</returns>
    public static List<DiscountCard> Compose(
        IEnumerable<DiscountCard> source,
        string? query,
        bool sortByName,
        bool hasSubscription,
        int freeLimit,
        Func<string, string>? storeNameResolver = null)
    {
        // A null source yields an empty list rather than an exception.
        if (source is null)
        {
            return [];
        }

        IEnumerable<DiscountCard> q = source;

        // Удалённые карточки не показываются.
        q = q.Where(p => !UniDataStore.IsDeletedItem(p));

        if (!string.IsNullOrEmpty(query))
        {
            // The store name resolver runs once per card per query, and only when a query is
            // given.
            q = q.Where(p =>
                CardSearchFilter.Matches(query, p.Text, storeNameResolver?.Invoke(p.StoreId), p.StoreId, p.CardNumber));
        }

        if (sortByName)
        {
            // OrderBy is stable, so cards with equal names keep their Id order.
            q = q.OrderBy(p => p.Text, StringComparer.CurrentCultureIgnoreCase);
        }

        // Materialising before the lock loop makes the locks follow the final filtered and sorted
        // order. The free cards are therefore the first visible ones, not the first by Id.
        var list = q.ToList();

        // Без подписки открыты только первые freeLimit карточек итогового порядка, остальные закрыты.
        for (var i = 0; i < list.Count; i++)
        {
            // Every card is written, so a card locked earlier is unlocked again when the
            // subscription appears. With freeLimit 3, indexes 0 to 2 stay open.
            list[i].IsLocked = !hasSubscription && i >= freeLimit;
        }

        return list;
    }
}
