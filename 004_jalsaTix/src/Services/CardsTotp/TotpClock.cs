namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Единый UX‑таймер текущей секунды (а не криптоматериал — тот берётся при копировании). Строки TOTP подписываются на
/// <see cref="SecondChanged"/> вместо собственных таймеров; сам таймер живёт только пока есть хоть один подписчик и приложение в
/// активном состоянии.
/// </summary>
public sealed class TotpClock
{
    /// <summary>
    /// Lazy singleton; the rest of the class has no locking, so callers are expected to stay on the
    /// UI thread.
    /// </summary>
    private static readonly Lazy<TotpClock> s_instance = new(() => new TotpClock());

    private IDispatcherTimer? _timer;
    private int _subscriberCount;
    /// <summary>
    /// MinValue never equals a real second, so the first tick after start or RaiseNow always fires.
    /// </summary>
    private long _lastSecond = long.MinValue;
    private bool _isAppActive = true;

    private TotpClock()
    {
    }

    public static TotpClock Current => s_instance.Value;

    /// <summary>Текущее время UTC с поправкой NTP‑офсета.</summary>
    public DateTimeOffset CorrectedUtcNow => DateTimeOffset.UtcNow + NTPTimeService.CachedOffset;

    public event EventHandler<DateTimeOffset>? SecondChanged;

    /// <summary>
    /// Подписывает обработчик; <see cref="IDisposable.Dispose"/> возвращённого объекта отписывает его,
    /// и таймер останавливается, когда подписчиков больше нет.
    /// </summary>
    public IDisposable Subscribe(EventHandler<DateTimeOffset> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);

        SecondChanged += handler;
        _subscriberCount++;
        if (_subscriberCount == 1)
        {
            StartTimer();
        }

        return new Subscription(this, handler);
    }

    private void Unsubscribe(EventHandler<DateTimeOffset> handler)
    {
        SecondChanged -= handler;
        // Clamped at 0 so an extra unsubscribe cannot leave the count negative and block the next
        // start.
        _subscriberCount = Math.Max(0, _subscriberCount - 1);
        if (_subscriberCount == 0)
        {
            StopTimer();
        }
    }

    /// <summary>
    /// Сообщает об активности приложения: при деактивации таймер останавливается, при активации
    /// запускается снова, если есть подписчики.
    /// </summary>
    public void SetAppActive(bool isActive)
    {
        // Stored so a subscription made while inactive does not start the timer.
        _isAppActive = isActive;
        if (!isActive)
        {
            StopTimer();
            return;
        }

        if (_subscriberCount > 0)
        {
            StartTimer();
        }
    }

    /// <summary>Немедленно поднимает <see cref="SecondChanged"/> с текущим временем.</summary>
    public void RaiseNow()
    {
        _lastSecond = long.MinValue;
        Tick();
    }

    private void StartTimer()
    {
        if (_timer is not null || !_isAppActive)
        {
            return;
        }

        NTPTimeService.EnsureOffsetRequested();
        // No dispatcher yet means no timer; a later Subscribe on a fresh first subscriber or
        // SetAppActive(true) retries.
        var timer = Application.Current?.Dispatcher.CreateTimer();
        if (timer is null)
        {
            return;
        }

        // Polling at 250 ms finds each second boundary within about a quarter second; Tick filters
        // so subscribers get at most one event per second.
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.IsRepeating = true;
        timer.Tick += (_, _) => Tick();
        _timer = timer;
        _timer.Start();
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void Tick()
    {
        var now = CorrectedUtcNow;
        // Integer division truncates, so 1 700 000 000 999 ms and 1 700 000 000 000 ms are the
        // same second.
        long second = now.ToUnixTimeMilliseconds() / 1000L;
        if (second == _lastSecond)
        {
            return;
        }

        _lastSecond = second;
        SecondChanged?.Invoke(this, now);
    }

    private sealed class Subscription : IDisposable
    {
        private readonly TotpClock _clock;
        private readonly EventHandler<DateTimeOffset> _handler;
        private bool _disposed;

        public Subscription(TotpClock clock, EventHandler<DateTimeOffset> handler)
        {
            _clock = clock;
            _handler = handler;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _clock.Unsubscribe(_handler);
        }
    }
}
