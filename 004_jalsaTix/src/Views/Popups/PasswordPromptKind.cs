/*
 * Says what a password prompt asks for: the master password or a PIN.
 */
namespace jalsaTix.Views.Popups;

public enum PasswordPromptKind
{
    MasterPassword,
    Pin
}
