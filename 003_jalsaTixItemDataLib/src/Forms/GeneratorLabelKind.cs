namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// Selects how the password generator section is labelled.
    /// </summary>
    public enum GeneratorLabelKind
    {
        Standard,
        WithPanels
    }
}
