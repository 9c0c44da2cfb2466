namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Решение о размещении правой боковой панели: внахлёст или рядом. Чистая логика без страниц
/// и без зависимостей: живёт в ItemDataLib рядом с <see cref="ShellPaneWidthGuard"/>,
/// чтобы её покрыли модульные тесты. Пороги 685/877/901 заданы числами, а не выводятся
/// страницами из своей разметки.
/// </summary>
public static class SidePanelPlacementDecision
{
    /// <summary>Базовая ширина боковой панели записи/карточек/TOTP.</summary>
    public const double PanelWidth = 420;

    /// <summary>Ширина панели документов — 420 + 128 на поля документа.</summary>
    public const double DocumentPanelWidth = 548;

    /// <summary>Ширина разделителя между бутом и панелью.</summary>
    public const double SeparatorWidth = 1;

    /// <summary>
    /// Сколько DIP ниже порога панель, уже стоящая рядом, сохраняет это размещение.
    /// </summary>
    public const double Hysteresis = 24;

    /// <summary>Поля содержимого карточек: по 20 слева/справа.</summary>
    public const double CardsContentPadding = 40;

    /// <summary>Поля содержимого списка TOTP.</summary>
    public const double TotpContentPadding = 56;

    /// <summary>Ширина строки TOTP, ниже которой кнопка копирования спускается под код.</summary>
    public const double TotpRowMinWidth = 400;

    /// <summary>
    /// Ширина панели для хозяина: документы — <see cref="DocumentPanelWidth"/>,
    /// остальные — <see cref="PanelWidth"/>.
    /// </summary>
    public static double PanelWidthFor(SidePanelHostKind host) => host switch
    {
        SidePanelHostKind.Documents => DocumentPanelWidth,
        _ => PanelWidth
    };

    /// <summary>
    /// Ширина бута-хозяина, начиная с которой панель встаёт рядом.
    /// </summary>
    public static double DockThreshold(SidePanelHostKind host) => host switch
    {
        SidePanelHostKind.Cards => 685,
        SidePanelHostKind.Totp => 877,
        SidePanelHostKind.Documents => 901,
        _ => throw new ArgumentOutOfRangeException(nameof(host), host, "Неизвестный хозяин правой панели."),
    };

    /// <summary>
    /// Выбирает размещение с гистерезисом: после <c>Docked</c> панель остаётся рядом до
    /// ухода ширины ниже <c>dockThreshold − Hysteresis</c>. В одинарной раскладке и при
    /// неизвестной ширине панель всегда внахлёст.
    /// </summary>
    public static SidePanelMode Resolve(SidePanelHostKind host, ContentPaneCount panes, double hostPaneWidth, SidePanelMode? previous)
    {
        // Zero or negative host width is treated as unknown, so the panel is overlaid rather than
        // docked against an unmeasured pane.
        if (panes == ContentPaneCount.Single || hostPaneWidth <= 0)
            return SidePanelMode.Overlay;

        var dockThreshold = DockThreshold(host);
        // Only a panel that is already docked gets the 24 DIP lower threshold. Example: Cards
        // docks at 685 and stays docked down to 661; from null or Overlay it needs 685 again.
        var effectiveThreshold = previous == SidePanelMode.Docked
            ? dockThreshold - Hysteresis
            : dockThreshold;
        // Reaching the threshold exactly counts as enough for docking.
        return hostPaneWidth >= effectiveThreshold ? SidePanelMode.Docked : SidePanelMode.Overlay;
    }
}
