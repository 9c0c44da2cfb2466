/*
 * Vault header errors, where None is 0 and the other sixteen members name file, JSON, field,
 * encoding and parameter checks.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum VaultHeaderError
    {
        None, NotFound, IoError, FileTooLarge, UnknownMarker, MalformedJson, UnexpectedField,
MissingField, WrongFieldType, UnsupportedKdf, UnsupportedWrap, InvalidIdentifier,
InvalidBase64, InvalidFieldLength, ParameterBelowMinimum, ParameterAboveMaximum,
ParameterNotAligned
    }
}
