using System.Diagnostics;

namespace jalsaTix.Services.Forms;

/// <summary>
/// One-shot write-fault injection for rollback checks. When armed,
/// <see cref="ThrowIfArmed"/> fails once, then the flag is cleared — a fault must
/// never survive into subsequent saves.
/// </summary>
public static class DevFaults
{
    public static bool ArmNextWriteFailure
    {
        get;
        set;
    }

    /// <summary>
    /// Calls are compiled out entirely unless the DEVELOPMENT symbol is defined, so the flag has no
    /// effect in other builds.
    /// </summary>
    [Conditional("DEVELOPMENT")]
    public static void ThrowIfArmed()
    {
        if (!ArmNextWriteFailure)
        {
            return;
        }

        // The flag is cleared before throwing so the fault stays one-shot even when the exception
        // is caught upstream.
        ArmNextWriteFailure = false; // one-shot: a fault must never survive into the next save
        throw new InvalidOperationException("Искусственный сбой сохранения (инструмент разработчика «Сбой следующей записи (IE)»).");
    }
}
