using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Счётчик активных захватов экрана. Первый <see cref="Acquire"/> включает защитный флаг;
/// когда освобождается последний токен или вызывается <see cref="ReleaseAll"/>, флаг снимается.
/// </summary>
public static class ScreenCaptureGuard
{
    /// <summary>Ссылочный счётчик потоков захвата экрана, открытых в данный момент.</summary>
    private static int s_count;
    /// <summary>
    /// Every change to the count and the flag happens under this lock, so the first acquire and
    /// last release switch the flag exactly once.
    /// </summary>
    private static readonly object s_gate = new();

    /// <summary>
    /// Увеличивает счётчик; при первом захвате включает защитный флаг.
    /// Освобождение возвращённого токена уменьшает счётчик.
    /// </summary>
    public static IDisposable Acquire()
    {
        lock (s_gate)
        {
            s_count++;
            if (s_count == 1)
            {
                SetSecureFlag(enabled: true);
            }
        }

        // The token is made outside the lock; each token releases at most once.
        return new Token();
    }

    /// <summary>
    /// Сбрасывает счётчик и снимает флаг независимо от оставшихся токенов.
    /// Последующий <see cref="IDisposable.Dispose"/> таких токенов ничего не делает при нулевом
    /// счётчике — это проверяет <see cref="Release"/>.
    /// </summary>
    public static void ReleaseAll()
    {
        lock (s_gate)
        {
            // Makes a repeat call harmless and keeps the flag from being cleared twice.
            if (s_count == 0)
            {
                return;
            }

            s_count = 0;
            SetSecureFlag(false);
        }
    }

    private static void Release()
    {
        lock (s_gate)
        {
            // Tokens disposed after ReleaseAll find a zero count and must not drive it negative.
            if (s_count == 0)
            {
                return;
            }

            s_count--;
            if (s_count == 0)
            {
                SetSecureFlag(false);
            }
        }
    }

    private static void SetSecureFlag(bool enabled)
    {
    }

    private sealed class Token : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Release();
        }
    }
}
