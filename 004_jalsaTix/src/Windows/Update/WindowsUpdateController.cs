/*
 * Holds the internal enums for Windows updates: whether an update process launched before exit,
 * and the kinds of update notice.
 */
using jalsaTix.ItemDataLib.Updates;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Win32;
using System.IO.Pipes;

namespace jalsaTix.Windows.Update;

internal enum ExitPreparation
{
    NotLaunched,
    Launched,
    LaunchFailed
}

internal enum UpdateNoticeKind
{
    InstallFailed,
    Updated,
    NotInstalled,
    DevBuild
}
