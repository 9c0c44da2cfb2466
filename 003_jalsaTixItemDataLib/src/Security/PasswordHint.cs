/*
 * Six password hints, from NotEmpty to AddSpecialChar.
 */
namespace jalsaTix.ItemDataLib.Security
{
    public enum PasswordHint
    {
        NotEmpty, RecommendedLength, AddUppercase, AddLowercase, AddDigit, AddSpecialChar
    }
}
