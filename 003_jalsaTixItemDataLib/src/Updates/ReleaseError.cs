/*
 * Release errors, where None is 0 and nine other members run from NotJson to OlderThanAccepted.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum ReleaseError
    {
        None, NotJson, UnsupportedFormat, WrongProduct, WrongContour, MissingField,
InvalidField, DuplicateArchitecture, NoInstallers, OlderThanAccepted
    }
}
