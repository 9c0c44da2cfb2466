namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Which delete dialog a section gets and which delete mode the user's choice means.
/// </summary>
public static class SectionDeleteDecision
{
    /// <summary>A section with records offers to move or delete them; an empty one only asks to confirm.</summary>
    public static SectionDeleteDialogKind ResolveDialog(int recordCount) =>
        recordCount > 0 ? SectionDeleteDialogKind.MoveOrDeleteChoice : SectionDeleteDialogKind.SimpleConfirm;

    /// <summary>Null when the user cancelled: nothing is deleted.</summary>
    public static SectionDeleteMode? ResolveMode(SectionDeleteChoice choice) => choice switch
    {
        SectionDeleteChoice.MoveRecordsToGeneral => SectionDeleteMode.SectionOnly,
        SectionDeleteChoice.DeleteEmpty => SectionDeleteMode.SectionOnly,
        SectionDeleteChoice.DeleteWithRecords => SectionDeleteMode.SectionWithRecords,
        _ => null
    };
}
