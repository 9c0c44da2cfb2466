using jalsaTix.ItemDataLib.Data.Configuration;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Resources.Localization;
using jalsaTix.Services.Dialog;
using jalsaTix.Services.Localization;
using jalsaTix.Services.Platform;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Win32;
using System.IO.Pipes;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Whether the installer was started before the app exits.
/// </summary>
internal enum ExitPreparation
{
    NotLaunched,
    Launched,
    LaunchFailed
}

/// <summary>
/// Kind of message shown about an update.
/// </summary>
internal enum UpdateNoticeKind
{
    InstallFailed,
    Updated,
    NotInstalled,
    DevBuild
}
