/*
 * Password warning kinds: none, weak, or common.
 */
namespace jalsaTix.ItemDataLib.Security
{
    public enum PasswordWarningKind
    {
        None, Weak, Common
    }
}
