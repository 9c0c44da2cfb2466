/*
 * Coalesces reload requests so only one load runs at a time. The first request starts a series,
 * and requests that arrive during a load share one follow-up pass. Each returned task completes
 * with the pass it joined, or faults with that pass's exception. A lock guards the running flag
 * and both waiter batches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Схлопывает всплеск запросов перезагрузки: пока идёт загрузка, последующие <see cref="RequestAsync"/> не запускают
/// её повторно, а копят один дополнительный проход, сколько бы запросов ни пришло.
/// Каждый <see cref="RequestAsync"/> завершается вместе с проходом, в который он попал.
/// </summary>
/// <param name="load">Функция загрузки.</param>
public sealed class CoalescingReloadGate(Func<Task> load)
{
    public bool IsRunning { get { lock (_gate) return _isRunning; } }
    public event EventHandler<bool>? RunningChanged;

    public Task RequestAsync()
    {
        // Continuations run asynchronously, so awaiting callers don't resume inline inside the
        // completion loop of RunSeriesAsync.
        TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_isRunning)
            {
                // Example: B and C arrive while A's pass is loading, so both join the next batch
                // and one extra pass serves them.
                _pendingAnotherRun = true;
                _nextBatch.Add(tcs);
                return tcs.Task;
            }

            _isRunning = true;
            _currentBatch.Add(tcs);
        }
        RunningChanged?.Invoke(this, true);
        _ = RunSeriesAsync();
        return tcs.Task;
    }

    async Task RunSeriesAsync()
    {
        Task loadTask = StartLoad();
        while (true)
        {
            Exception? error = null;
            try { await loadTask; }
            catch (Exception ex) { error = ex; }

            List<TaskCompletionSource> batch;
            bool anotherRun;
            // The decision and the batch swap happen under the lock, so a concurrent RequestAsync
            // either lands in the pass just queued or starts a fresh series.
            lock (_gate)
            {
                batch = _currentBatch;
                anotherRun = _pendingAnotherRun;
                if (anotherRun)
                {
                    _currentBatch = _nextBatch;
                    _nextBatch = [];
                    _pendingAnotherRun = false;
                }
                else
                {
                    _isRunning = false;
                    _currentBatch = [];
                }
            }

            if (anotherRun)
                loadTask = StartLoad();
            else
                RunningChanged?.Invoke(this, false);

            foreach (TaskCompletionSource waiter in batch)
            {
                if (error is null) waiter.TrySetResult();
                else waiter.TrySetException(error);
            }
            if (!anotherRun) break;
            error = null;
        }
    }

    Task StartLoad()
    {
        // A synchronous throw from load becomes a faulted task, so the loop reports it to waiters
        // the same way as an asynchronous failure.
        try { return load(); }
        catch (Exception ex) { return Task.FromException(ex); }
    }

    readonly object _gate = new();
    bool _isRunning, _pendingAnotherRun;
    List<TaskCompletionSource> _currentBatch = [], _nextBatch = [];
}
