namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// What asked an open form to act: a user command, a navigation or a layout change.
    /// </summary>
    public enum FormTrigger
    {
        OpenOtherForm,
        RepeatOpenSameForm,
        Save,
        CancelButton,
        CloseButton,
        Escape,
        Back,
        ScrimTap,
        SheetSwipeDown,
        SelectOtherSection,
        SelectOtherRecord,
        RailSwitch,
        WidthChange,
        VaultLock
    }
}
