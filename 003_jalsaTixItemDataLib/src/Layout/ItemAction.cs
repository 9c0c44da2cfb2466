namespace jalsaTix.ItemDataLib.Layout
{
	/// <summary>
	/// Actions offered on a list item; not every action applies to every kind.
	/// </summary>
	public enum ItemAction
	{
        Open,
        Rename,
        Edit,
        Delete,
        Move,
        CopyLogin,
        CopyPassword,
        CopyUrl,
        CopyCardNumber,
        CopyCardHolder,
        ShowBarcode,
        CopyTotp,
		Details,
        ExportQr,
        // Named by RowActionsPanel's icon map (clipboard icon); no other value means it.
        AddQuickSlot,
    }
}
