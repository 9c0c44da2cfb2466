namespace jalsaTix.ItemDataLib.Forms
{
    /// <summary>
    /// What to do with a form trigger in the current phase.
    /// </summary>
    public enum FormDecision
    {
        Proceed,
        Ignore,
        FocusExisting,
        StartSave,
        ProceedKeepForm,
        DestroyThenProceed,
        AskThenProceed,
        CloseThenProceed
    }
}
