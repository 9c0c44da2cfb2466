using jalsaTix.ItemDataLib.Crypto;

namespace jalsaTix.WinUI;

/// <summary>
/// Bounds Argon2's memory by what the machine has available now: the runtime's view of physical
/// memory (on Windows the same figures GlobalMemoryStatusEx reports), checked by the library's rule.
/// </summary>
internal sealed class WindowsKdfMemoryGuard : IKdfMemoryGuard
{
    public bool HasHeadroomFor(long requiredBytes)
    {
        var info = GC.GetGCMemoryInfo();
        long available = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
        bool isLowMemory = info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes;
        return KdfMemoryHeadroom.IsSufficient(available, isLowMemory, requiredBytes);
    }
}
