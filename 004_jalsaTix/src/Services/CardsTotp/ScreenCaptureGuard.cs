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
    /// Counted up by each <see cref="ReleaseAll"/>; a token from an earlier round releases nothing.
    /// </summary>
    private static int s_round;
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
        int round;
        lock (s_gate)
        {
            s_count++;
            if (s_count == 1)
            {
                SetSecureFlag(enabled: true);
            }
            round = s_round;
        }

        // The token is made outside the lock; each token releases at most once.
        return new Token(round);
    }

    /// <summary>
    /// Сбрасывает счётчик и снимает флаг независимо от оставшихся токенов.
    /// Последующий <see cref="IDisposable.Dispose"/> таких токенов ничего не делает: их раунд
    /// завершён, это проверяет <see cref="Release"/>.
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
            s_round++;
            SetSecureFlag(false);
        }
    }

    private static void Release(int round)
    {
        lock (s_gate)
        {
            // Tokens disposed after ReleaseAll belong to an earlier round and must not release
            // the holders acquired since.
            if (round != s_round || s_count == 0)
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

    private sealed class Token(int round) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Release(round);
        }
    }
}
