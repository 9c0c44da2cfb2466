/*
 * Three actions a TOTP row tap can take: expand-then-copy or reveal/hide variants.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum TotpRowTapAction
    {
        ExpandThenCopy, RevealOrHide, SelectAndRevealOrHide
    }
}
