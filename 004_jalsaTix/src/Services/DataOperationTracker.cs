/*
 * Counts running background data operations per DataOperationKind in a shared array indexed by
 * each kind's numeric value, so those values must run from zero to the kind count minus one. Begin
 * raises a counter and returns a scope whose Dispose lowers it. Nested scopes keep a kind active
 * until all are disposed.
 */
using System.Threading;

namespace jalsaTix.Services;

/// <summary>
/// Учёт активных фоновых операций с данными по их видам.
/// Счётчик, чтобы операции могли быть вложенными.
/// </summary>
public static class DataOperationTracker
{
    private static readonly int[] s_counters = new int[Enum.GetValues<DataOperationKind>().Length];

    public static bool IsBusy
    {
        get
        {
            for (var i = 0; i < s_counters.Length; i++)
                if (Volatile.Read(in s_counters[i]) > 0)
                    return true;
            return false;
        }
    }

    public static bool IsActive(DataOperationKind kind) => Volatile.Read(in s_counters[(int)kind]) > 0;

    public static IDisposable Begin(DataOperationKind kind)
    {
        Interlocked.Increment(ref s_counters[(int)kind]);
        return new Scope(kind);
    }

    private sealed class Scope : IDisposable
    {
        private DataOperationKind job;
        private int m_disposed;

        public Scope(DataOperationKind kind) =>
            job = kind;

        public void Dispose()
        {
            // Exchange makes repeated Dispose calls harmless: only the first call sees 0 and
            // decrements the counter.
            if (Interlocked.Exchange(ref m_disposed, 1) == 0)
                Interlocked.Decrement(ref s_counters[(int)job]);
        }
    }
}
