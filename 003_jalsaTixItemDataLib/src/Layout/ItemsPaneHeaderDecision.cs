namespace jalsaTix.ItemDataLib.Layout;

public static class ItemsPaneHeaderDecision
{
    /// <summary>
    /// The wide header and the floating add button are mutually exclusive, and exactly one of them
    /// is shown for any layout.
    /// </summary>
    public static bool ShouldShowWideHeader(bool isCompactLayout)
    {
        return !isCompactLayout;
    }

    public static bool ShouldShowFab(bool isCompactLayout)
    {
        return isCompactLayout;
    }

    // Переключатель не помещается рядом с компактным heading, возвращая высоту
    // первой строке виджетов магазинных карт.
    public static bool ShouldShowViewToggle(
        bool isCompactLayout,
        bool isDiscountCardsCategory)
    {
        return !isCompactLayout && isDiscountCardsCategory;
    }

    /// <summary>
    /// Only the discount-card category uses its own add label. All other lists share one generic
    /// key.
    /// </summary>
    public static string AddButtonTextKey(bool isDiscountCardsCategory)
    {
        return isDiscountCardsCategory ? "CardAdd" : "ItemsAddRecord";
    }
}
