/*
 * Which delete dialog to show: a simple confirm or a move-or-delete choice.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum SectionDeleteDialogKind
    {
        SimpleConfirm,
        MoveOrDeleteChoice
    }
}
