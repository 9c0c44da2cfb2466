namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// Which form is open: a record or a section, new or edited.
    /// </summary>
    public enum FormKind
    {
        NewRecord,
        EditRecord,
        NewSection,
        EditSection
    }
}
