/*
 * Exposes the current version, the update UI state and its change event, and commands to check,
 * install, retry or open the download page.
 */
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Services.Update;

public interface IUpdateController
{
    AppVersion CurrentVersion { get; }

    UpdateUiState State { get; }

    event EventHandler? StateChanged;

    Task CheckNowAsync();

    Task InstallNowAsync();

    Task RetryInstallAsync();

    Task OpenDownloadPageAsync();
}
