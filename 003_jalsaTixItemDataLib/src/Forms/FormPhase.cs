namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// Phase of a form session.
    /// </summary>
    public enum FormPhase
    {
        Closed,
        Open,
        Confirming,
        Saving
    }
}
