/*
 * Maps a form's phase, its dirty flag and an incoming trigger to the UI's next step, and maps
 * triggers that end a record edit to an exit mode. The phase switch decides whether a trigger is
 * ignored, handled by the open form, or allowed to proceed after closing, asking or destroying it.
 * IsClosingTrigger supplies the set of triggers that count as leaving an open form.
 */
using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.ItemDataLib.Forms;

public static class FormSessionDecision
{
    public static FormDecision Resolve(
        FormPhase phase,
        bool isDirty,
        FormTrigger trigger)
    {
        switch (phase)
        {
            // With no form open, a repeat open or a save has nothing to act on; every other
            // trigger proceeds.
            case FormPhase.Closed:
                return trigger switch
                {
                    FormTrigger.RepeatOpenSameForm => FormDecision.Ignore,
                    FormTrigger.Save => FormDecision.Ignore,
                    _ => FormDecision.Proceed,
                };

            case FormPhase.Open:
                return trigger switch
                {
                    FormTrigger.RepeatOpenSameForm => FormDecision.FocusExisting,
                    FormTrigger.Save => FormDecision.StartSave,
                    FormTrigger.RailSwitch or FormTrigger.WidthChange => FormDecision.ProceedKeepForm,
                    FormTrigger.VaultLock => FormDecision.DestroyThenProceed,
                    _ when IsClosingTrigger(trigger) =>
                        isDirty ? FormDecision.AskThenProceed : FormDecision.CloseThenProceed,
                    _ => FormDecision.Ignore,
                };

            // While confirming or saving, only lock, rail switch and width change pass; a second
            // save or any close is ignored.
            case FormPhase.Confirming:
            case FormPhase.Saving:
                return trigger switch
                {
                    FormTrigger.VaultLock => FormDecision.DestroyThenProceed,
                    FormTrigger.RailSwitch or FormTrigger.WidthChange => FormDecision.ProceedKeepForm,
                    _ => FormDecision.Ignore,
                };

            default:
                throw new ArgumentOutOfRangeException(nameof(phase), phase, "Неизвестная фаза формы.");
        }
    }

    /// <summary>
    /// Cancel, Escape and Back return the record card to view mode, while navigation, close and
    /// scrim tap close the card; SheetSwipeDown and non-closing triggers throw.
    /// </summary>
    public static EditRecordExit ResolveEditRecordExit(FormTrigger trigger) =>
        trigger switch
        {
            FormTrigger.CancelButton
                or FormTrigger.Escape
                or FormTrigger.Back => EditRecordExit.ReturnToViewMode,
            FormTrigger.OpenOtherForm
                or FormTrigger.CloseButton
                or FormTrigger.ScrimTap
                or FormTrigger.SelectOtherSection
                or FormTrigger.SelectOtherRecord => EditRecordExit.CloseRecordCard,
            _ => throw new ArgumentOutOfRangeException(nameof(trigger), trigger,
                "Триггер не завершает правку записи."),
        };

    /// <summary>
    /// Unlike the card variant, CloseButton here returns to view mode, and ScrimTap and
    /// SheetSwipeDown throw.
    /// </summary>
    public static EditRecordExit ResolveSidePanelEditExit(FormTrigger trigger) =>
        trigger switch
        {
            FormTrigger.CancelButton
                or FormTrigger.Escape
                or FormTrigger.Back
                or FormTrigger.CloseButton => EditRecordExit.ReturnToViewMode,
            FormTrigger.OpenOtherForm
                or FormTrigger.SelectOtherSection
                or FormTrigger.SelectOtherRecord => EditRecordExit.CloseRecordCard,
            _ => throw new ArgumentOutOfRangeException(nameof(trigger), trigger,
                "Триггер не завершает правку записи в правой панели."),
        };

    public static bool IsClosingTrigger(FormTrigger trigger) =>
        trigger switch
        {
            FormTrigger.OpenOtherForm => true,
            FormTrigger.CancelButton => true,
            FormTrigger.CloseButton => true,
            FormTrigger.Escape => true,
            FormTrigger.Back => true,
            FormTrigger.ScrimTap => true,
            FormTrigger.SheetSwipeDown => true,
            FormTrigger.SelectOtherSection => true,
            FormTrigger.SelectOtherRecord => true,
            _ => false,
        };
}
