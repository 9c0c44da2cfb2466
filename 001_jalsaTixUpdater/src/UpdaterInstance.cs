/*
 * Allows one updater per install folder through a named mutex and listens on a named auto-reset
 * event through which another launch can ask this one to come forward. TryAcquire creates both
 * objects, and the constructor registers a thread-pool wait that calls OnSignal on every signal.
 * Release works only on its first call: it unregisters the wait, drops the mutex, collects a late
 * signal and disposes the event.
 */
using System;
using System.Threading;
using jalsaTix.Updater.Shared;

namespace jalsaTix.Updater
{
    internal sealed class UpdaterInstance : IUpdaterInstance, IDisposable
    {
        internal static readonly TimeSpan CallbackWait = TimeSpan.FromSeconds(10);

        private readonly Mutex _mutex;
        private readonly EventWaitHandle _activate;
        private readonly RegisteredWaitHandle _registration;
        private readonly Action _onActivate;
        /// <summary>
        /// Volatile because OnSignal writes it on a thread-pool thread while other threads read it.
        /// </summary>
        private volatile bool _activateRequested;
        private int _released;

        private UpdaterInstance(Mutex mutex, EventWaitHandle activate, Action onActivate)
        {
            _mutex = mutex;
            _activate = activate;
            _onActivate = onActivate;
            if (activate != null)
            {
                _registration = ThreadPool.RegisterWaitForSingleObject(activate, OnSignal, null, Timeout.Infinite, executeOnlyOnce: false);
            }
        }

        public bool ActivateRequested => _activateRequested;

        /// <summary>
        /// Если лаунчер для этого каталога уже запущен (в том числе с другим
        /// уровнем прав), возвращает <c>null</c>, а причину кладёт в status.
        /// </summary>
        public static UpdaterInstance TryAcquire(string installFolder, Action onActivate, out string status)
        {
            status = string.Empty;
            Mutex mutex;
            bool owned;
            try
            {
                // The out flag is true only when this call created the named mutex. False means
                // another process already has one under this name, so this instance yields.
                mutex = new Mutex(initiallyOwned: false, UpdaterNames.MutexName(installFolder), out owned);
            }
            catch (UnauthorizedAccessException)
            {
                // Creation throws when a mutex with this name exists but its security denies this
                // process access, for example one made at another rights level.
                status = "already-running (мьютекс другого уровня прав)";
                return null;
            }

            if (!owned)
            {
                mutex.Dispose();
                status = "already-running";
                return null;
            }

            EventWaitHandle activate = null;
            try
            {
                activate = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, UpdaterNames.ActivateEventName(installFolder));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is WaitHandleCannotBeOpenedException
                || ex is System.IO.IOException || ex is ArgumentException)
            {
                // Without the event the updater still runs, but a second launch cannot activate
                // it, and the constructor skips registration.
                status = "activate-unavailable";
            }
            catch
            {
                // Any other failure releases the mutex before rethrowing, so the name is not left
                // held.
                mutex.Dispose();
                throw;
            }

            return new UpdaterInstance(mutex, activate, onActivate);
        }

        /// <summary>Срабатывает один раз, сколько бы раз ни вызывался.</summary>
        public void Release()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            bool signalSafe = true;
            if (_registration != null)
            {
                using (var waitDone = new ManualResetEvent(false))
                {
                    if (_registration.Unregister(waitDone))
                    {
                        // Unregister signals waitDone once running callbacks finish. If that takes
                        // longer than CallbackWait, the event is left undisposed.
                        signalSafe = waitDone.WaitOne(CallbackWait);
                    }
                }
            }

            _mutex.Dispose();
            if (_activate != null)
            {
                try
                {
                    // A signal that arrived after unregistration stays pending on the auto-reset
                    // event. This zero-timeout wait consumes it and records the request.
                    if (_activate.WaitOne(0))
                    {
                        _activateRequested = true;
                    }
                }
                catch (ObjectDisposedException)
                {
                }

                if (signalSafe)
                {
                    _activate.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Release();
        }

        private void OnSignal(object state, bool timedOut)
        {
            if (timedOut)
            {
                return;
            }

            // The flag is set even after Release has begun, so ActivateRequested reflects late
            // signals; only the callback is suppressed.
            _activateRequested = true;
            if (Volatile.Read(ref _released) != 0)
            {
                return;
            }

            try
            {
                _onActivate();
            }
            catch (Exception)
            {
            }
        }
    }
}
