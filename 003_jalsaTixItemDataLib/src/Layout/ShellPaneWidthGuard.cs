namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Нижняя граница ширины списка записей, ниже которой раскладка панелей ужимается.
/// Константа, не пользовательские данные.
/// </summary>
public static class ShellPaneWidthGuard
{
    /// <summary>
    /// The window minus the rail and the sections pane must leave at least 380 DIP for the item
    /// list.
    /// </summary>
    public const double MinimumItemsPaneWidth = 380;

    /// <summary>Бут разделов: 264 DIP в тройной раскладке, 300 во двойной, 0 в одинарной.</summary>
    public static double SectionsPaneWidth(ContentPaneCount panes) => panes switch
    {
        ContentPaneCount.Dual => 300,
        ContentPaneCount.Triple => 264,
        _ => 0
    };

    /// <summary>
    /// Ужимает набранную пользователем раскладку панелей вниз (тройная → двойная → одинарная)
    /// ровно настолько, чтобы список записей остался не уже <see cref="MinimumItemsPaneWidth"/>.
    /// </summary>
    public static ContentPaneCount ClampToAvailableWidth(
        ContentPaneCount panes, double windowWidthDip, double railWidthDip)
    {
        // Steps down one level at a time and re-checks with that level's sections width. Example:
        // window 900, rail 72 gives Triple 564 and stays Triple; window 700 gives Triple 364,
        // steps to Dual 328, then Single.
        while (panes != ContentPaneCount.Single
               && windowWidthDip - railWidthDip - SectionsPaneWidth(panes) < MinimumItemsPaneWidth)
            panes = panes == ContentPaneCount.Triple ? ContentPaneCount.Dual : ContentPaneCount.Single;
        return panes;
    }
}
