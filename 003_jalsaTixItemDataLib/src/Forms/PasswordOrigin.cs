/*
 * Where a password came from: none, generated in the form, typed by the user, or saved.
 */
namespace jalsaTix.ItemDataLib.Forms
{
    public enum PasswordOrigin
    {
        None,
        GeneratedInForm,
        TypedByUser,
        Saved
    }
}
