/*
 * Strength levels ordered Weak 0, Medium 1 and Strong 2.
 */
namespace jalsaTix.ItemDataLib.Security
{
    public enum PasswordStrengthLevel
    {
        Weak, Medium, Strong
    }
}
