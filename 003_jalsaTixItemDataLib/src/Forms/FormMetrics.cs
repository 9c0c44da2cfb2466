/*
 * Turns a form's kind, host, pane count, compactness, platform and host pane width into one
 * FormMetrics value of sizes and flags. Resolve computes each field from its arguments alone and
 * hands column count, field sizing and swatch size to private helpers. No state is shared, so
 * calls can run in any order and repeat freely. Compact mode generally enlarges controls, and
 * Android raises touch and button sizes.
 */
using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Вычисленная геометрия формы по правилу «компактное окно = большое поле».
/// </summary>
public readonly record struct FormMetrics(
    /// <summary>1 — одна колонка, 2 — две.</summary>
    int Columns,
    /// <summary>Высота однострочного текстового поля и комбобокса, в точках.</summary>
    double FieldHeight,
    /// <summary>Размер текста в полях.</summary>
    double FieldFontSize,
    /// <summary>Размер подписи поля.</summary>
    double LabelFontSize,
    /// <summary>Закругление углов поля.</summary>
    double FieldCornerRadius,
    /// <summary>Показывать ли пояснение про <c>Enter</c>/<c>Tab</c> под формой.</summary>
    bool ShowKeyboardHint,
    /// <summary>Как подписывается секция генератора.</summary>
    GeneratorLabelKind GeneratorLabel,
    /// <summary>Как расставляются параметры генератора.</summary>
    GeneratorLayoutKind GeneratorLayout,
    /// <summary>Сторона видимого квадрата палитры, в точках.</summary>
    double SwatchVisualSize,
    /// <summary>Мин. визуальный размер интерактивного элемента (платформенный минимум).</summary>
    double MinTouchTarget,
    /// <summary>Размер встроенной в поле кнопки.</summary>
    double FieldButtonVisualSize,
    /// <summary>Высота чипа.</summary>
    double ChipHeight,
    /// <summary>Высота основных кнопок действий (<c>Сохранить</c>/<c>Отмена</c>).</summary>
    double ActionButtonHeight);

/// <summary>
/// Static decision table for form geometry; every result depends only on the arguments passed in.
/// </summary>
public static class FormMetricsDecision
{
    /// <summary>
    /// Pane width, in points, from which a non-compact form may use two columns; exactly 600
    /// qualifies because the check is &gt;=.
    /// </summary>
    public const double TwoColumnMinPaneWidth = 600d;

    public static FormMetrics Resolve(
        FormKind kind,
        FormHostKind host,
        ContentPaneCount panes,
        bool isCompact,
        bool isAndroid,
        double hostPaneWidth)
    {
        bool isRecordForm = kind is FormKind.NewRecord or FormKind.EditRecord;

        int columns = ResolveColumns(kind, host, isCompact, hostPaneWidth);
        var (fieldHeight, fieldFontSize, fieldCornerRadius) = ResolveFieldMetrics(isCompact, isAndroid);

        double labelFontSize = isCompact ? 12.5 : 12d;
        // The hint appears only for non-compact record forms hosted outside the side panel in a
        // dual or triple layout; the or binds inside the pattern, so panes must be either Dual or
        // Triple.
        bool showKeyboardHint = isRecordForm && !isCompact
            && host != FormHostKind.SidePanel
            && panes is ContentPaneCount.Dual or ContentPaneCount.Triple;

        // Non-compact dual or triple layouts label the generator section WithPanels; every compact
        // layout and every single-pane layout gets Standard.
        GeneratorLabelKind generatorLabel = (!isCompact && panes is ContentPaneCount.Dual or ContentPaneCount.Triple)
            ? GeneratorLabelKind.WithPanels
            : GeneratorLabelKind.Standard;
        GeneratorLayoutKind generatorLayout = isCompact ? GeneratorLayoutKind.Stacked : GeneratorLayoutKind.Row;

        double swatchVisualSize = ResolveSwatchVisualSize(isRecordForm, host, panes, isCompact);
        // Android raises the minimum touch target to 48 points, against 32 elsewhere.
        double minTouchTarget = isAndroid ? 48d : 32d;

        double fieldButtonVisualSize = isAndroid ? 44d : 32d;
        double chipHeight = isCompact ? 36d : 30d;
        double actionButtonHeight = isCompact ? 52d : 40d;

        return new FormMetrics(
            columns,
            fieldHeight,
            fieldFontSize,
            labelFontSize,
            fieldCornerRadius,
            showKeyboardHint,
            generatorLabel,
            generatorLayout,
            swatchVisualSize,
            minTouchTarget,
            fieldButtonVisualSize,
            chipHeight,
            actionButtonHeight);
    }

    /// <summary>
    /// Compact always gives one column. Otherwise two columns need a host counted as a simple list
    /// for this form kind and a pane at least 600 wide: a record form in RecordPane at width 640
    /// gets 2, while the same form in SidePanel gets 1 at any width.
    /// </summary>
    private static int ResolveColumns(FormKind kind, FormHostKind host, bool isCompact, double hostPaneWidth)
    {
        if (isCompact)
            return 1;
        bool isRecordForm = kind is FormKind.NewRecord or FormKind.EditRecord;
        // Record forms and section forms accept different hosts; ItemsPaneTop is the only one in
        // both lists.
        bool hostIsSimpleList = isRecordForm
            ? (host is FormHostKind.ItemsPaneTop or FormHostKind.RecordPane)
            : (host is FormHostKind.ItemsPaneTop or FormHostKind.CategoryGridBelowRow);
        return hostIsSimpleList && hostPaneWidth >= TwoColumnMinPaneWidth ? 2 : 1;
    }

    /// <summary>
    /// Returns height, font size and corner radius; compactness wins over platform, so a compact
    /// Android form gets 48/16/10 rather than Android's 48/16/9.
    /// </summary>
    private static (double FieldHeight, double FieldFontSize, double FieldCornerRadius) ResolveFieldMetrics(
        bool isCompact, bool isAndroid)
    {
        if (isCompact)
            return (48d, 16d, 10d);
        (int h, int f, int r) = isAndroid
            ? (48, 16, 9)
            : (40, 14, 9);
        return (h, f, r);
    }

    /// <summary>
    /// Record forms use 40 when compact, 28 in a single pane and 30 otherwise; section forms use 42
    /// when compact, 28 when edited in place in the sections list, else 32.
    /// </summary>
    private static double ResolveSwatchVisualSize(
        bool isRecordForm, FormHostKind host, ContentPaneCount panes, bool isCompact)
    {
        if (isRecordForm)
            return isCompact ? 40d : (panes == ContentPaneCount.Single ? 28d : 30d);
        if (isCompact)
            return 42d;
        return host == FormHostKind.SectionsListInPlace ? 28d : 32d;
    }
}
