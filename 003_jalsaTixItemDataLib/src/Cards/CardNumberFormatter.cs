using System.Text;

namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// Группировка номера карты для показа и редактирования.
/// </summary>
/// <remarks>
/// Номер хранится одной сплошной строкой, без пробелов. На экране его режут на
/// группы по три цифры, чтобы длинную последовательность было легче читать. Здесь
/// лежит вся эта арифметика.
///
/// Символ разделителя групп - U+202F, узкий неразрывный пробел. Обычный пробел тем и
/// плох, что переносит строку посреди номера; неразрывный переносу не поддаётся, так
/// что группа целиком остаётся на одной строке.
/// </remarks>
public static class CardNumberFormatter
{
    /// <summary>Разделитель групп цифр.</summary>
    public const char GroupSeparator = '\u202F';

    /// <summary>
    /// Группирует номер по три цифры.
    /// </summary>
    /// <remarks>
    /// «123456789» -> «123 456 789». Уже сгруппированный номер
    /// пересобирается заново (сначала пробелы убираются), так что повторный вход
    /// в редактор не наращивает отступы. Снимаются только пробелы: прочие
    /// символы, например буквы, остаются в строке.
    /// </remarks>
    public static string Group(string number)
    {
        var digits = Compact(number);
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        // Capacity covers the digits plus one separator per three characters, e.g. 9 digits give 9
        // + 3 = 12, one more than needed.
        var builder = new StringBuilder(digits.Length + digits.Length / 3);
        for (var i = 0; i < digits.Length; i++)
        {
            // A separator goes before every third character except the first, so "1234567" becomes
            // "123 456 7" and the last group may be short.
            if (i > 0 && i % 3 == 0)
            {
                builder.Append(GroupSeparator);
            }

            builder.Append(digits[i]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Снимает разделители групп и любые прочие пробелы.
    /// </summary>
    /// <remarks>
    /// Пробелы Unicode - а не только U+0020 и U+202F: в номер карты сами эти
    /// символы попадать не должны, они вошли не туда, только если их вставили
    /// оттуда, где они уже есть, - из другого поля, из уведомления, со стороннего
    /// сайта. Узнавать по виду вернее, чем вспоминать о каждом.
    /// </remarks>
    public static string Compact(string number)
    {
        if (string.IsNullOrEmpty(number))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(number.Length);
        foreach (var symbol in number)
        {
            // char.IsWhiteSpace also removes tabs and line breaks, not only spaces.
            if (!char.IsWhiteSpace(symbol))
            {
                builder.Append(symbol);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Последние четыре цифры, с точками в начале, если цифр больше четырёх.
    /// </summary>
    /// <remarks>
    /// Номер целиком не показывают; последних четырёх цифр хватает, чтобы узнать
    /// карту. Точки впереди показывают, что цифры взяты не с начала номера: без
    /// них «1188» читалось бы как весь номер.
    ///
    /// Групп не достаётся: цифры идут одной строкой.
    /// </remarks>
    public static string Tail(string number)
    {
        var compact = Compact(number);
        // Counts characters, not digits: "12345678" gives "•••5678", and four or fewer characters
        // come back unchanged with no dots.
        return compact.Length <= 4 ? compact : "•••" + compact[^4..];
    }
}
