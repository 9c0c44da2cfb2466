/*
 * Distinguishes the two new-password cases: the master password and an export password.
 */
namespace jalsaTix.Services;

public enum NewPasswordContext
{
    MasterPassword,
    ExportPassword,
}
