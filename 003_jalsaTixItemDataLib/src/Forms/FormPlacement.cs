/*
 * Decides where a form is shown and whether it dims the record list, from the form kind, the
 * adaptive layout and whether a section is open. The overload taking a record type handles Totp
 * and Pgp record forms first, sending them to a side panel, and otherwise falls through to the
 * general overload. That overload branches on compactness, then on kind, then on pane count.
 * Unknown kinds or pane counts throw ArgumentOutOfRangeException.
 */
using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Размещение формы: где визуально живет форма и нужно ли затенять список записей.
/// </summary>
public readonly record struct FormPlacement(
    FormHostKind Host,
    double? MaxWidth,
    bool DimsRecordList);

public static class FormPlacementDecision
{
    public const double RecordCardMaxWidthDual = 760d;

    public static FormPlacement Resolve(
        FormKind kind,
        AdaptiveLayout layout,
        bool isSectionOpen)
    {
        // In compact layouts record forms get a full page and section forms an overlay, whatever
        // the pane count.
        if (layout.IsCompact)
        {
            return new FormPlacement(
                kind is FormKind.NewRecord or FormKind.EditRecord
                    ? FormHostKind.CompactPage
                    : FormHostKind.CompactOverlay,
                MaxWidth: null,
                DimsRecordList: false);
        }

        return kind switch
        {
            FormKind.NewRecord => ResolveNewRecord(layout.Panes),
            FormKind.EditRecord => new FormPlacement(
                FormHostKind.RecordPane,
                MaxWidth: null,
                DimsRecordList: false),
            FormKind.NewSection or FormKind.EditSection =>
                ResolveSection(layout.Panes, isSectionOpen),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "Неизвестный вид формы."),
        };
    }

    public static FormPlacement Resolve(
        FormKind kind,
        RecordType? recordType,
        AdaptiveLayout layout,
        bool isSectionOpen)
    {
        bool isRecordEdit = kind is FormKind.NewRecord or FormKind.EditRecord;
        // Totp and Pgp record forms bypass the general rules; this is the only place
        // DimsRecordList becomes true, for the non-compact side panel.
        if (isRecordEdit && recordType is RecordType.Totp or RecordType.Pgp)
        {
            return layout.IsCompact
                ? new FormPlacement(FormHostKind.CompactPage, MaxWidth: null, DimsRecordList: false)
                : new FormPlacement(FormHostKind.SidePanel, MaxWidth: null, DimsRecordList: true);
        }

        return Resolve(kind, layout, isSectionOpen);
    }

    /// <summary>
    /// Only Totp maps to the Totp area; any other type, including null, maps to Categories.
    /// </summary>
    public static FormOwnerArea ResolveOwnerArea(RecordType? type) =>
        type == RecordType.Totp ? FormOwnerArea.Totp : FormOwnerArea.Categories;

    /// <summary>
    /// Every known pane count yields the same ItemsPaneTop placement; the switch serves to reject
    /// values outside the enum.
    /// </summary>
    private static FormPlacement ResolveNewRecord(ContentPaneCount panes)
    {
        return panes switch
        {
            ContentPaneCount.Single or ContentPaneCount.Dual or ContentPaneCount.Triple =>
                new FormPlacement(FormHostKind.ItemsPaneTop, MaxWidth: null, DimsRecordList: false),
            _ => throw new ArgumentOutOfRangeException(nameof(panes), panes,
                "Неизвестное число панелей."),
        };
    }

    private static FormPlacement ResolveSection(ContentPaneCount panes, bool isSectionOpen)
    {
        // With no section open the form sits below the row in the category grid, whatever the pane
        // count.
        if (!isSectionOpen)
            return new FormPlacement(FormHostKind.CategoryGridBelowRow, MaxWidth: null, DimsRecordList: false);
        return panes switch
        {
            ContentPaneCount.Single => new FormPlacement(
                FormHostKind.ItemsPaneTop, MaxWidth: null, DimsRecordList: false),
            ContentPaneCount.Dual or ContentPaneCount.Triple => new FormPlacement(
                FormHostKind.SectionsListInPlace, MaxWidth: null, DimsRecordList: false),
            _ => throw new ArgumentOutOfRangeException(nameof(panes), panes,
                "Неизвестное число панелей."),
        };
    }

}
