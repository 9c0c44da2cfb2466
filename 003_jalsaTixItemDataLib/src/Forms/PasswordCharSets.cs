/*
 * Bit flags for character sets, where All is 1|2|4|8, which equals 15, and None is 0.
 */
using System;

namespace jalsaTix.ItemDataLib.Forms
{
    [Flags]
    public enum PasswordCharSets
    {
        None = 0,
        Lower = 1,
        Upper = 2,
        Digits = 4,
        Symbols = 8,
        All = Lower | Upper | Digits | Symbols
    }
}
