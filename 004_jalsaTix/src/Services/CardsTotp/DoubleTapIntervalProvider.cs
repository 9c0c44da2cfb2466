using System.Runtime.InteropServices;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Provides the OS double‑click interval.
/// </summary>
public static class DoubleTapIntervalProvider
{
    // ── Platform resolver ────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the current OS double‑click interval in milliseconds.
    /// </summary>
    public static int GetIntervalMs() => (int)NativeInterop.GetDoubleClickTime();

    private static class NativeInterop
    {
        /// <summary>
        /// Win32 call; this only works on Windows.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
        public static extern uint GetDoubleClickTime();
    }
}
