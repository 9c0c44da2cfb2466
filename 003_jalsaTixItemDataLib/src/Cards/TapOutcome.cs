namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// Запись тапа, нужная двойному тапу: чья карта, когда и где.
/// </summary>
/// <remarks>
/// Координаты нужны, чтобы второй тап засчитывался, только если пришёлся рядом
/// с первым.</remarks>
public readonly record struct TapSample(string ItemGuid, long TimestampMs, double X, double Y);

/// <summary>
/// Итог одного тапа по карте.
/// </summary>
public readonly record struct TapOutcome(TapActionKind Action, string TargetGuid);

/// <summary>
/// Решение, что сделал тап: открыл панель карты или, вторым в паре, показал карту кассиру.
/// </summary>
public static class DoubleTapDecision
{
    /// <summary>
    /// Насколько близко к первому должен прийтись второй тап, в dp.
    /// </summary>
    public const double MaxDistanceDip = 16.0;

    /// <summary>
    /// Разбирает текущий тап, зная предыдущий.
    /// </summary>
    /// <remarks>
    /// Если второй тап пришёл не позже <paramref name="doubleTapIntervalMs"/> после
    /// первого и не дальше <see cref="MaxDistanceDip"/> от него, карта первого тапа
    /// показывается кассиру; иначе открывается панель карты текущего тапа.
    /// </remarks>
    public static TapOutcome Resolve(TapSample? previous, TapSample current, int doubleTapIntervalMs)
    {
        // Both limits are inclusive: with a 300 ms interval a second tap exactly 300 ms later and
        // exactly 16 dp away still counts as a double tap.
        if (previous is { } first
            && current.TimestampMs - first.TimestampMs <= doubleTapIntervalMs
            && Distance(first, current) <= MaxDistanceDip)

        {
            // The double tap acts on the first tap's card, even if the second landed on another
            // card within the distance.
            return new TapOutcome(TapActionKind.ShowToCashier, first.ItemGuid);
        }

        return new TapOutcome(TapActionKind.OpenPanel, current.ItemGuid);
    }

    private static double Distance(TapSample a, TapSample b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        // Euclidean distance, e.g. a shift of 3 by 4 gives 5.
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
