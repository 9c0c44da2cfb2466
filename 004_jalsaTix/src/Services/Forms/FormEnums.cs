/*
 * Holds the enums shared by the form flow: the answer to a discard prompt, why a form closed,
 * which control opened it, how a save ended and what changed in a session.
 */
namespace jalsaTix.Services.Forms;

public enum DiscardChoice
{
    KeepEditing,
    Discard
}

public enum FormDismissReason
{
    Cancelled,
    Saved,
    Destroyed,
    Moved
}

public enum FormOrigin
{
    AddRecordButton,
    AddRecordFab,
    AddSectionRow,
    AddSectionTile,
    AddSectionStrip,
    SectionRowEdit,
    SectionTileEdit,
    SectionMenuEdit,
    SectionHeaderPencil,
    SectionLongPress,
    SectionSwipeEdit,
    RecordEditButton,
    RecordMenuEdit,
    RecordRowEdit,
    Autofill,
    TotpAddButton,
    TotpAddFab,
    TotpDropImage,
    TotpDeepLink,
    SidePanelEditButton,
    ItemKeyboardEdit
}

public enum FormSaveStatus
{
    Saved,
    ValidationFailed,
    Failed,
    /// <summary>
    /// These two outcomes mean the target section or record was deleted outside this form.
    /// </summary>
    SectionDeletedElsewhere,
    RecordDeletedElsewhere
}

public enum FormSessionChangeKind
{
    Opened,
    Closed,
    PhaseChanged,
    Moved
}
