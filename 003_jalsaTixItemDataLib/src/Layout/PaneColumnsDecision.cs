namespace jalsaTix.ItemDataLib.Layout;

// Сколько колонок отдают подробное представление окна и панели.
public static class PaneColumnsDecision
{
    private const int PaneTotpMinimumDualPaneWidth = 1100;
    private const int WidePaneItemMinimumTripleColumnsWidth = 1300;

    public static int ResolveSettingsColumns(double paneWidth)
    {
        // For example, 1400 and wider gives 3 columns, 900 up to 1399 gives 2, and anything else
        // gives 1.
        if (paneWidth >= 1400)
        {
            return 3;
        }

        // The negated comparison also sends NaN widths to one column.
        if (!(paneWidth >= 900))
        {
            return 1;
        }

        return 2;
    }

    public static int ResolveTotpColumns(double paneWidth)
    {
        // The TOTP list splits into two panes only from 1100 wide.
        if (paneWidth >= PaneTotpMinimumDualPaneWidth)
        {
            return 2;
        }

        return 1;
    }

    // Карты нуждаются в пространстве для условия, цифр и штрихкода; три колонки
    // сделают каждую область пустой.
    public static int ResolveItemColumns(ItemListKind kind, double paneWidth)
    {
        // Card lists always get one column, whatever the width.
        if (kind == ItemListKind.DiscountCards || kind == ItemListKind.CreditCards)
        {
            return 1;
        }

        if (paneWidth >= WidePaneItemMinimumTripleColumnsWidth)
        {
            return 3;
        }

        // The negated comparison also sends NaN widths to one column.
        if (!(paneWidth >= 900))
        {
            return 1;
        }

        return 2;
    }
}
