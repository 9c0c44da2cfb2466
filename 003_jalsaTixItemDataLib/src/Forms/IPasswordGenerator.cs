/*
 * Contract that returns a string built from a requested length and PasswordCharSets flags.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public interface IPasswordGenerator
    {
        string Generate(int length, PasswordCharSets sets);
    }
}
