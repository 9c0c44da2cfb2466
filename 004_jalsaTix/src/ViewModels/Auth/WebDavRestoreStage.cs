using jalsaTix.Services.Auth;
using jalsaTix.Services.Dialog;
using jalsaTix.Services.Localization;

namespace jalsaTix.ViewModels.Auth;

/// <summary>
/// Steps of restoring from WebDAV, in order.
/// </summary>
public enum WebDavRestoreStage
{
    Connect,
    VaultPassword,
    NewMasterPassword,
}
