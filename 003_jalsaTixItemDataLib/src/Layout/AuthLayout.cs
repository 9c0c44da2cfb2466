/*
 * Three auth screen layouts: Compact, SingleColumn and TwoColumn.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum AuthLayout
    {
        Compact, SingleColumn, TwoColumn
    }
}
