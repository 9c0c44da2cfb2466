/*
 * Lists the stages of a WebDAV restore: connect, vault password and new master password.
 */
using jalsaTix.Services.Auth;

namespace jalsaTix.ViewModels.Auth;

public enum WebDavRestoreStage
{
    Connect,
    VaultPassword,
    NewMasterPassword,
}
