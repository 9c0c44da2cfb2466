namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// The app area a record form belongs to.
    /// </summary>
    public enum FormOwnerArea
    {
        Categories,
        Totp
    }
}
