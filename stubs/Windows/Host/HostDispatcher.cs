// Stands in for the WinUI DispatcherQueue of the main thread (with its synchronization context)
// and for MAUI's Windows Dispatcher and DispatcherTimer over it: one queue of work run in order on
// the thread that runs the loop.
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.StandIn;

internal sealed class HostDispatcher : IDispatcher
{
    private static readonly TimeSpan IdlePoll = TimeSpan.FromMilliseconds(200);

    private readonly object _gate = new();
    private readonly Queue<Action> _queue = new();
    private readonly PriorityQueue<Action, (DateTime Due, long Order)> _delayed = new();
    private long _order;
    private bool _stopped;

    public HostDispatcher(Thread thread) => Thread = thread;

    public Thread Thread { get; }

    public bool IsDispatchRequired => System.Threading.Thread.CurrentThread != Thread;

    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_gate)
        {
            if (_stopped)
                return false;
            _queue.Enqueue(action);
            Monitor.PulseAll(_gate);
        }
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_gate)
        {
            if (_stopped)
                return false;
            _delayed.Enqueue(action, (DateTime.UtcNow + delay, _order++));
            Monitor.PulseAll(_gate);
        }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

    /// <summary>Ends the loop; work still queued is dropped, as when the queue shuts down.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Runs queued and due work on this thread until Stop. Whenever the queue runs dry,
    /// <paramref name="onIdle"/> runs (the renderer's frame) before the loop waits for more.
    /// </summary>
    public void Run(Action onIdle, Action<Exception> onError)
    {
        while (true)
        {
            Action? next;
            lock (_gate)
            {
                if (_stopped)
                    return;
                PromoteDue();
                _queue.TryDequeue(out next);
            }

            if (next != null)
            {
                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    onError(ex);
                }
                continue;
            }

            try
            {
                onIdle();
            }
            catch (Exception ex)
            {
                onError(ex);
            }
            lock (_gate)
            {
                if (_stopped)
                    return;
                PromoteDue();
                if (_queue.Count > 0)
                    continue;
                var wait = IdlePoll;
                if (_delayed.TryPeek(out _, out var first))
                {
                    var untilDue = first.Due - DateTime.UtcNow;
                    if (untilDue < wait)
                        wait = untilDue < TimeSpan.Zero ? TimeSpan.Zero : untilDue;
                }
                Monitor.Wait(_gate, wait);
            }
        }
    }

    private void PromoteDue()
    {
        var now = DateTime.UtcNow;
        while (_delayed.TryPeek(out var action, out var key) && key.Due <= now)
        {
            _delayed.Dequeue();
            _queue.Enqueue(action);
        }
    }
}

internal sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
{
    // Each Start begins a new generation, so a tick scheduled before a Stop never fires.
    private int _generation;

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning { get; private set; }

    public event EventHandler? Tick;

    public void Start()
    {
        if (IsRunning)
            return;
        IsRunning = true;
        Schedule(++_generation);
    }

    public void Stop()
    {
        IsRunning = false;
        _generation++;
    }

    private void Schedule(int generation) => dispatcher.DispatchDelayed(Interval, () => OnTick(generation));

    private void OnTick(int generation)
    {
        if (!IsRunning || generation != _generation)
            return;
        if (!IsRepeating)
            IsRunning = false;
        Tick?.Invoke(this, EventArgs.Empty);
        if (IsRunning && IsRepeating && generation == _generation)
            Schedule(generation);
    }
}

/// <summary>MAUI asks it for the dispatcher of the calling thread: only the main thread has one.</summary>
internal sealed class HostDispatcherProvider(HostDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => dispatcher.IsDispatchRequired ? null : dispatcher;
}

/// <summary>Sends await continuations of the main thread back to its queue.</summary>
internal sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!dispatcher.IsDispatchRequired)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        var queued = dispatcher.Dispatch(() =>
        {
            try
            {
                d(state);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });
        if (!queued)
            throw new InvalidOperationException("The main thread's queue has shut down.");
        done.Wait();
        if (error != null)
            throw new System.Reflection.TargetInvocationException(error);
    }

    public override SynchronizationContext CreateCopy() => this;
}
