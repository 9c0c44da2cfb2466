namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// Строка, в которую на карточке ложатся магазин и дата добавления, или её
/// отсутствие.
/// </summary>
/// <param name="IsVisible">
/// Есть ли в строке что показывать: магазин или дата.</param>
/// <param name="StoreName">
/// Название магазина. <see langword="null"/>, если магазин не показывают.</param>
/// <param name="AddedOn">
/// Дата добавления, уже в заданном часовом поясе и уже без времени.
/// <see langword="null"/>, если дату не показывают.</param>
public readonly record struct CardStoreLine(
    bool IsVisible, string? StoreName, DateOnly? AddedOn);

/// <summary>
/// Решение, что показывать в строке магазина и даты на карточке.
/// </summary>
public static class CardStoreLineDecision
{
    /// <summary>
    /// Собирает строку магазина и даты для карточки.
    /// </summary>
    /// <remarks>
    /// Магазин не показывается, если он пустой или не из справочника. Дата не
    /// показывается в быстром доступе и когда её нет
    /// (<see cref="DateTime.MinValue"/>).
    /// </remarks>
    /// <param name="storeName">Название магазина, <see langword="null"/>, если пустое.</param>
    /// <param name="isOtherStore">
    /// <see langword="true"/>, если магазин карты не найден в справочнике.
    /// </param>
    /// <param name="dateCreateUtc">
    /// Дата создания записи в базе, UTC, или <see cref="DateTime.MinValue"/> =
    /// даты нет.
    /// </param>
    /// <param name="isQuickAccess">
    /// <see langword="true"/> - карточка показывается в быстром доступе.
    /// </param>
    /// <param name="zone">
    /// Часовой пояс, в котором считается дата. Передаётся от вызывающего кода, а не
    /// берётся из <see cref="TimeZoneInfo.Local"/> внутри.
    /// </param>
    public static CardStoreLine Resolve(
        string? storeName, bool isOtherStore, DateTime dateCreateUtc,
        bool isQuickAccess, TimeZoneInfo zone)
    {
        // Магазин пустой или не из справочника - его не показывают.
        var store = isOtherStore || string.IsNullOrEmpty(storeName) ? null : storeName;

        // В быстром доступе дату не выводят; когда даты нет, тоже.
        DateOnly? added = null;
        // DateTime.MinValue is the "no date" marker and is checked before conversion, so it never
        // turns into a real date.
        if (!isQuickAccess && dateCreateUtc != DateTime.MinValue)
        {
            // SpecifyKind forces Utc because ConvertTimeFromUtc throws for a Local Kind; the value
            // is treated as UTC whatever Kind it came with.
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateCreateUtc, DateTimeKind.Utc), zone);
            // The date comes from the local time in the zone, so a late UTC time can fall on the
            // next day.
            added = DateOnly.FromDateTime(local);
        }

        // Строка видна, если есть магазин или дата.
        var isVisible = store != null || added != null;
        return new CardStoreLine(isVisible, store, added);
    }
}
