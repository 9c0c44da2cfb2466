/*
 * Three side panel hosts for cards, TOTP and documents.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum SidePanelHostKind
    {
        Cards,
        Totp,
        Documents
    }
}
