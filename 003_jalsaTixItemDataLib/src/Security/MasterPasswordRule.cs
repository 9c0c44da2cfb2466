/*
 * Five master password rules, from Length to NotCommon.
 */
namespace jalsaTix.ItemDataLib.Security
{
    public enum MasterPasswordRule
    {
        Length, MixedCase, Digit, Special, NotCommon
    }
}
