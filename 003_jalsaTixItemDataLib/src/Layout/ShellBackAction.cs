/*
 * Back-navigation outcomes, where None is third, so default(ShellBackAction) is CloseRecord, not
 * None.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum ShellBackAction
    {
        CloseRecord,
        BackToOverview,
		None,
		CloseForm,
		CloseOverlay,
		CloseSidePanel
    }
}
