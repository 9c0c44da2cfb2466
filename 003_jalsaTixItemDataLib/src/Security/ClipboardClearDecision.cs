/*
 * Picks a clipboard action from two hashes: not scheduled when both are missing or when, outside
 * locking, no positive delay is set; keep when the hashes differ; clear when they match.
 */
using System.Security.Cryptography;

namespace jalsaTix.ItemDataLib.Security;

public static class ClipboardClearDecision
{
    public static ClipboardClearAction Decide(byte[] ownedHash, byte[] currentHash, int clearAfterSeconds, bool isLocking)
    {
        if (ownedHash == null && currentHash == null)
            return ClipboardClearAction.NotScheduled;

        if (!isLocking && clearAfterSeconds <= 0)
            return ClipboardClearAction.NotScheduled;

        if (!HashesEqual(ownedHash, currentHash))
            return ClipboardClearAction.Keep;

        return ClipboardClearAction.Clear;
    }

    private static bool HashesEqual(byte[] a, byte[] b)
    {
        // A null on one side or a length mismatch counts as different, so Decide returns Keep.
        if (a == null || b == null || a.Length != b.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
