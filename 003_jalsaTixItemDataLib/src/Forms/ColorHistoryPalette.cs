using System.Collections.Generic;
using System.Linq;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Палитра из default-цвета и не более 6 последних выбранных цветов.
/// Default вне истории всегда занимает первую ячейку.
/// </summary>
public static class ColorHistoryPalette
{
    public const int MaxHistoryColors = 6;

    /// <summary>
    /// Цвета-заглушки для ячеек, ещё не занятых историей.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultColors = ["#E53935", "#FF9800", "#FDD835", "#43A047", "#29B6F6", "#1E88E5"];

    /// <summary>
    /// Состав 7 ячеек: default-цвет первым, затем не больше 6 цветов из истории (свежие первыми); недобор пополняется
    /// цветами-заглушками в порядке их списка, пропуская те, что уже вошли в состав.
    /// </summary>
    public static string[] Compose(string defaultHex, IEnumerable<string> historyNewestFirst)
    {
        const int totalSlots = MaxHistoryColors + 1;
        // The default always takes the first slot, even if it also appears in the history.
        List<string> result = [defaultHex];
        string defaultUpper = defaultHex.ToUpperInvariant();
        foreach (string hex in historyNewestFirst)
        {
            // History entries equal to the default, ignoring case, are skipped so the default is
            // not shown twice.
            if (hex.ToUpperInvariant() == defaultUpper) continue;
            // This check comes after the skip, so a skipped default does not use up a slot.
            if (result.Count >= totalSlots) break;
            result.Add(hex);
        }
        for (int i = 0; result.Count < totalSlots && i < DefaultColors.Count; i++)
        {
            string fallbackUpper = DefaultColors[i].ToUpperInvariant();
            // A fallback already present, ignoring case, is skipped; the array can have fewer than
            // 7 entries if there are not enough fallbacks.
            if (result.Any(hex => hex.ToUpperInvariant() == fallbackUpper)) continue;
            result.Add(DefaultColors[i]);
        }
        return result.ToArray();
    }

    /// <summary>
    /// История после выбора цвета: <paramref name="colorHex"/> ставится первым, прежняя позиция
    /// цвета удаляется (без дубля), итог обрезается до <see cref="MaxHistoryColors"/>.
    /// </summary>
    public static List<string> PushToHistory(IEnumerable<string> historyNewestFirst, string colorHex)
    {
        List<string> ordered = [.. historyNewestFirst];
        string colorUpper = colorHex.ToUpperInvariant();
        // Earlier copies that differ only in case are removed too, so the colour appears once, in
        // the spelling just given.
        ordered.RemoveAll(hex => hex.ToUpperInvariant() == colorUpper);
        ordered.Insert(0, colorHex);
        if (ordered.Count > MaxHistoryColors)
            ordered = [.. ordered.Take(MaxHistoryColors)];
        return ordered;
    }
}
