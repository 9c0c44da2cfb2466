namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// Where a form is shown.
    /// </summary>
    public enum FormHostKind
    {
        CompactPage,
        CompactOverlay,
        RecordPane,
        SidePanel,
        ItemsPaneTop,
        CategoryGridBelowRow,
        SectionsListInPlace,
        /// <summary>No host: the form is not shown inline.</summary>
        None
    }
}
