namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// Поиск карт по строке, которую дал пользователь.
/// </summary>
/// <remarks>
/// Ищет по названию, по магазину, по его идентификатору и по номеру карты. Номер
/// с пробелами между группами и без них считается одним и тем же, - иначе
/// «1234 5678» просто не найдётся в номере «12345678». Пробелы для решения о
/// совпадении не важны: номер один и тот же.
/// </remarks>
public static class CardSearchFilter
{
    public static bool Matches(string query, string name, string storeName, string storeId, string number)
    {
        // An empty query matches every card.
        if (string.IsNullOrEmpty(query))
        {
            return true;
        }

        var matchesField = (string field) => !string.IsNullOrEmpty(field)
            && field.Contains(query, StringComparison.CurrentCultureIgnoreCase);

        var matchesNumber = false;
        // A query made only of spaces compacts to empty and then cannot match by number, though
        // the text fields may still match.
        var numberQuery = CardNumberFormatter.Compact(query);
        if (numberQuery.Length > 0)
        {
            // Both sides are compacted, so "1234 5678" is found in "12345678" and the other way
            // round.
            matchesNumber = CardNumberFormatter.Compact(number)
                .Contains(numberQuery, StringComparison.CurrentCultureIgnoreCase);
        }

        return matchesField(name) || matchesField(storeName) || matchesField(storeId) || matchesNumber;
    }
}
