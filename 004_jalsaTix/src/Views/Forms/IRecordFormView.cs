/*
 * Declares a record form view that applies metrics and moves focus by field key, with enums for
 * where form cards and section forms are presented.
 */
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.Views.Forms;

public enum FormCardPresentation
{
    Card,
    SidePanelDocked,
    SidePanelOverlay
}

public interface IRecordFormView
{
    Page Host { get; set; }

    void ApplyMetrics(FormMetrics metrics);

    void FocusFirstField();

    string? GetFocusedFieldKey();

    void FocusField(string key);
}

public enum SectionFormVariant
{
    ListCard,
    GridCard,
    HeaderCard,
    Sheet
}
