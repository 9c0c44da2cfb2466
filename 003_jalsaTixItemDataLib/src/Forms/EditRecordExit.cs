namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// How editing a record ends: back to the record's view mode, or with its card closed.
    /// </summary>
    public enum EditRecordExit
    {
        ReturnToViewMode,
        CloseRecordCard
    }
}
