namespace jalsaTix.Services.TBankPayment;

/// <summary>
/// Глобальный флаг «в данный момент идёт платёжный сценарий».
/// Позволяет не открывать браузер аутентификации
/// параллельно с открытым окном оплаты T-Bank.
/// </summary>
public static class PaymentActivityTracker
{
    /// <summary>
    /// Count of open payment scopes rather than a bool, so overlapping scenarios keep the flag
    /// raised until the last one ends.
    /// </summary>
    private static int s_active;

    /// <summary>True, если в данный момент идёт хотя бы один платёж.</summary>
    public static bool IsActive => System.Threading.Volatile.Read(ref s_active) > 0;

    /// <summary>
    /// Помечает начало платёжной сессии. Возвращает IDisposable,
    /// который снимает флаг. Несколько параллельных вызовов
    /// суммируются через Interlocked.
    /// </summary>
    public static IDisposable Begin()
    {
        System.Threading.Interlocked.Increment(ref s_active);
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private int m_disposed;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second Dispose on the same scope never
            // decrements again, so the counter cannot drop below the number of open scopes.
            if (System.Threading.Interlocked.Exchange(ref m_disposed, 1) == 0)
            {
                System.Threading.Interlocked.Decrement(ref s_active);
            }
        }
    }
}
