namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Windows Installer (msiexec) exit codes the update flow tells apart.
/// </summary>
public static class MsiExitCodes
{
    /// <summary>ERROR_SUCCESS.</summary>
    public const int Success = 0;
    /// <summary>ERROR_SUCCESS_REBOOT_INITIATED: installed, the installer started a restart.</summary>
    public const int RebootInitiated = 1641;
    /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED: installed, a restart is still needed.</summary>
    public const int RebootRequired = 3010;
    /// <summary>ERROR_INSTALL_ALREADY_RUNNING: another installation holds the installer.</summary>
    public const int InstallAlreadyRunning = 1618;

    /// <summary>Every code not listed above is a failure.</summary>
    public static MsiExitClass Classify(int exitCode) => exitCode switch
    {
        Success => MsiExitClass.Installed,
        RebootInitiated or RebootRequired => MsiExitClass.RebootRequired,
        InstallAlreadyRunning => MsiExitClass.Busy,
        _ => MsiExitClass.Failed
    };
}
