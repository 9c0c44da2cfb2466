/*
 * Names the two generator layouts as enum cases, Row and Stacked.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum GeneratorLayoutKind
    {
        Row, Stacked
    }
}
