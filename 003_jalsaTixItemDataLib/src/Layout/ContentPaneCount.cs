/*
 * Pane counts whose values equal the count, so casting to int yields 1, 2 or 3.
 */
using System;

namespace jalsaTix.ItemDataLib.Layout
{
    public enum ContentPaneCount
    {
        Single = 1,
        Dual = 2,
        Triple = 3
    }
}
