namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Раскладка видимых групп настроек по колонкам: сначала идёт группа первого
/// порядка, затем каждая следующая падает в колонку с наименьшей текущей высотой.
/// Группа не разламывается между колонками — каждая целиком уходит в одну.
/// </summary>
public static class SettingsGroupLayoutDecision
{
    /// <summary>
    /// Высота заголовка группы и одной строки — в тех же условных пикселях, что и
    /// фиксированные <c>MinHeightRequest</c> у элементов настроек.
    /// </summary>
    private const double HeaderHeight = 40;
    /// <summary>
    /// Group height is modelled as 40 plus 56 per visible row, so a group with 3 rows counts as 208
    /// in its column.
    /// </summary>
    private const double RowHeight = 56;

    /// <summary>
    /// Раскладывает группы (с числом видимых строк) по колонкам. Группы без видимых строк
    /// пропускаются; число колонок не меньше одной.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<SettingsGroup>> Distribute(
        IReadOnlyList<(SettingsGroup Group, int RowCount)> groups, int columns)
    {
        // Zero or negative column counts are treated as one column, so the method never allocates
        // an empty array.
        if (columns < 1)
            columns = 1;

        var result = new List<SettingsGroup>[columns];
        var heights = new double[columns];
        for (var i = 0; i < columns; i++)
            result[i] = new List<SettingsGroup>();

        foreach (var (group, rowCount) in groups)
        {
            // Groups with no visible rows get no header and are left out of every column.
            if (rowCount <= 0)
                continue;

            // Ties go to the lowest column index, because only a strictly smaller height moves the
            // target; the first group always lands in column 0.
            var target = 0;
            for (var i = 1; i < columns; i++)
            {
                if (heights[i] < heights[target])
                    target = i;
            }

            result[target].Add(group);
            // Height grows only after placement, so each choice depends only on the groups already
            // placed, in input order.
            heights[target] += HeaderHeight + rowCount * RowHeight;
        }

        return result;
    }
}
