namespace jalsaTix.ItemDataLib.Layout;

/// <summary>Что делает касание по строке TOTP на текущей ширине.</summary>
public enum TotpRowTapAction
{
    /// <summary>Раскрыть строку, затем скопировать код.</summary>
    ExpandThenCopy,

    /// <summary>Показать или спрятать код.</summary>
    RevealOrHide,

    /// <summary>Выделить строку и показать или спрятать код.</summary>
    SelectAndRevealOrHide
}

/// <summary>
/// Что строка TOTP показывает и что делает касание. Чистая логика без страниц и зависимостей:
/// живёт в ItemDataLib рядом с <see cref="TotpLockDisplay"/>, чтобы её покрыли модульные тесты.
/// </summary>
public readonly record struct TotpRowPresentation(
    bool ShowCopyButton,
    bool ShowRowMenuButton,
    TotpRowTapAction TapAction,
    bool DetailsFollowSelection);

public static class TotpRowPresentationDecision
{
    /// <summary>
    /// Наибольшая ширина списка TOTP.
    /// </summary>
    public const double MaxListWidth = 700;

    /// <summary>
    /// Compact width always wins, whatever the pane count; only non-compact multi-pane layouts make
    /// details follow the selection.
    /// </summary>
    public static TotpRowPresentation Resolve(bool isCompact, ContentPaneCount panes) =>
        isCompact
            ? new TotpRowPresentation(false, false, TotpRowTapAction.ExpandThenCopy, DetailsFollowSelection: false)
            : panes == ContentPaneCount.Single
                ? new TotpRowPresentation(true, true, TotpRowTapAction.RevealOrHide, DetailsFollowSelection: false)
                : new TotpRowPresentation(true, false, TotpRowTapAction.SelectAndRevealOrHide, DetailsFollowSelection: true);
}
