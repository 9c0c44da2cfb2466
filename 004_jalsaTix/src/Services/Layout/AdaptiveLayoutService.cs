using jalsaTix.ItemDataLib.Layout;
using Microsoft.Maui.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace jalsaTix.Services.Layout
{
    /// <summary>
    /// Event firing arguments for responsive layout band changes.
    /// </summary>
    public sealed class AdaptiveLayoutChangedEventArgs : EventArgs
    {
        internal AdaptiveLayoutChangedEventArgs(
            AdaptiveLayout previous,
            AdaptiveLayout current,
            NavRailState previousEffectiveRail,
            NavRailState currentEffectiveRail)
        {
            Previous = previous;
            Current = current;
            PreviousEffectiveRail = previousEffectiveRail;
            CurrentEffectiveRail = currentEffectiveRail;
        }

        public AdaptiveLayout Previous { get; }

        public AdaptiveLayout Current { get; }

        public NavRailState PreviousEffectiveRail { get; }

        public NavRailState CurrentEffectiveRail { get; }

        /// <summary>
        /// True only when the window moved between the Compact band and a wider band.
        /// ApplyBandChangeAsync swaps the root page on this alone.
        /// </summary>
        public bool IsCompactBoundaryCrossed => Previous.IsCompact != Current.IsCompact;
    }

    /// <summary>
    /// Singleton managing window size changes, computing responsive bands with debouncing,
    /// and implementing synchronization barriers for navigation transitions.
    /// </summary>
    public sealed class AdaptiveLayoutService
    {
        /// <summary>
        /// Preference key for the user's rail collapse choice. It persists across launches.
        /// </summary>
        private const string PrefRailCollapsed = "Ui.NavRail.Collapsed";
        
        private static readonly Lazy<AdaptiveLayoutService> s_instance =
            new(() => new AdaptiveLayoutService());

        public static AdaptiveLayoutService Current => s_instance.Value;

        /// <summary>
        /// Semaphore gate protecting navigation transition barriers.
        /// </summary>
        private readonly SemaphoreSlim _rebuildGate = new(1, 1);

        /// <summary>
        /// Guards _activeTransitions and _transitionIdleSignal together so a waiter never sees a
        /// positive count with a null signal.
        /// </summary>
        private readonly object _transitionLock = new();

        private Microsoft.Maui.Controls.Window? _window;

        private CancellationTokenSource? _debounceCts;

        private int _activeTransitions;

        /// <summary>
        /// Non-null exactly while _activeTransitions is above zero. It completes when the last
        /// transition scope ends.
        /// </summary>
        private TaskCompletionSource? _transitionIdleSignal;

        /// <summary>
        /// Starts completed so WaitForIdleAsync returns at once before any resize.
        /// </summary>
        private TaskCompletionSource _idleSignal = CreateCompletedIdleSignal();

        private AdaptiveLayoutService()
        {
        }

        /// <summary>
        /// Current resolved layout dimensions (last resolved actual band width).
        /// </summary>
        public AdaptiveLayout CurrentLayout { get; private set; } =
            new AdaptiveLayout(NavRailState.LabeledRail, ContentPaneCount.Single);

        /// <summary>
        /// Effective rail state accounting for runtime user collapse toggles.
        /// </summary>
        public NavRailState EffectiveRail =>
            AdaptiveLayoutDecision.ResolveEffectiveRail(CurrentLayout.RailBand, RailCollapsedByUser);

        /// <summary>
        /// Persistent user preference toggling desktop/tablet rail collapse for higher-content density.
        /// Raises a runtime LayoutChanged event if the user alters the state.
        /// </summary>
        public bool RailCollapsedByUser
        {
            get => Preferences.Default.Get(PrefRailCollapsed, false);
            set
            {
                // Writing the same value is a no-op, and no event is raised.
                if (RailCollapsedByUser == value)
                    return;

                // The effective rail is captured before and after the write. Collapsing only
                // changes the result in some rail bands, so the event fires only when the visible
                // rail actually changes. The layout itself is unchanged, so previous and current
                // are the same.
                var previousRail = EffectiveRail;

                Preferences.Default.Set(PrefRailCollapsed, value);

                var currentRail = EffectiveRail;
                if (previousRail != currentRail)
                {
                    RaiseLayoutChanged(CurrentLayout, CurrentLayout, previousRail, currentRail);
                }
            }
        }

        /// <summary>
        /// Last observed raw window width in device-independent units (DIP).
        /// </summary>
        public double LastWidthDip { get; private set; }

        /// <summary>
        /// Platform-specific logical minimum supported resizable window width.
        /// </summary>
        private static double GetPlatformMinimumWidthDip()
        {
            // Window widths below this are clamped before band resolution, so very narrow windows
            // resolve as if they were 800 wide.
            return 800;
        }

        /// <summary>
        /// Fired when the active responsive band crosses boundary points.
        /// </summary>
        public event EventHandler<AdaptiveLayoutChangedEventArgs>? LayoutChanged;

        /// <summary>
        /// Subscribes to the given window's size-changed events.
        /// </summary>
        public void Attach(Microsoft.Maui.Controls.Window window)
        {
            // Attaching the same window again is ignored, which avoids a duplicate SizeChanged
            // subscription.
            if (ReferenceEquals(_window, window))
                return;

            // Detach first removes the handler from any previous window and cancels its pending
            // debounce.
            Detach();

            _window = window;
            window.SizeChanged += OnWindowSizeChanged;

            // Initial synchronous resolve to establish baseline layout
            if (window.Width > 0)
            {
                LastWidthDip = window.Width;
                // The baseline is resolved with no previous layout and without debounce, and no
                // LayoutChanged is raised. A zero width leaves the default layout until the first
                // resize.
                var candidate = AdaptiveLayoutDecision.ClampToPlatformMinimum(window.Width, GetPlatformMinimumWidthDip());
                CurrentLayout = AdaptiveLayoutDecision.Resolve(candidate, null);
            }
        }

        /// <summary>
        /// Detaches from the current window.
        /// </summary>
        public void Detach()
        {
            if (_window != null)
            {
                _window.SizeChanged -= OnWindowSizeChanged;
                _window = null;
            }

            // Cancelling makes any pending debounced resize exit without applying its width.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;

            // The cancelled task no longer owns the token source, so the idle signal is completed
            // here.
            _idleSignal.TrySetResult();
        }

        /// <summary>
        /// Begins a navigation transition barrier.
        /// While any transition scope is active, layout rebuilding work defers.
        /// Thread-safe counter increments under lock, guaranteeing exactly-once cleanup via idempotent Dispose.
        /// </summary>
        public IDisposable BeginNavigationTransition()
        {
            lock (_transitionLock)
            {
                // Nested scopes are counted. For example, two open scopes need two disposals
                // before deferred resize work resumes.
                _activeTransitions++;
                
                // Ensure idle signal is open if not already
                if (_transitionIdleSignal == null)
                {
                    // Continuations run asynchronously so TrySetResult, called outside the lock,
                    // does not run resize work inline on the disposing thread.
                    _transitionIdleSignal = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }

            return new NavigationTransitionScope(this);
        }

        /// <summary>
        /// Waits until pending resize processing completes and the layout engine is idle.
        /// </summary>
        public Task WaitForIdleAsync() => _idleSignal.Task;

        /// <summary>
        /// Decrements transition count under lock, triggering deferred layout processing when idle.
        /// </summary>
        private void EndNavigationTransition()
        {
            TaskCompletionSource? signal = null;
            lock (_transitionLock)
            {
                // Guard against unbalanced calls
                _activeTransitions = Math.Max(0, _activeTransitions - 1);
                if (_activeTransitions == 0)
                {
                    signal = _transitionIdleSignal;
                    _transitionIdleSignal = null; // clears the reference
                }
            }

            // Completed outside the lock so continuations never run while the lock is held.
            signal?.TrySetResult();
        }

        private Task WaitWhileTransitionActiveAsync()
        {
            lock (_transitionLock)
            {
                // If not active, complete instantly
                if (_activeTransitions == 0)
                    return Task.CompletedTask;

                // Non-null here because the count is positive, and both are updated under the same
                // lock.
                return _transitionIdleSignal!.Task;
            }
        }

        private sealed class NavigationTransitionScope : IDisposable
        {
            private readonly AdaptiveLayoutService _owner;
            private bool _disposed;

            public NavigationTransitionScope(AdaptiveLayoutService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Disposing twice would decrement the counter twice. This flag makes the second
                // call a no-op.
                if (_disposed)
                    return;

                _disposed = true;
                _owner.EndNavigationTransition();
            }
        }

        private void OnWindowSizeChanged(object? sender, EventArgs e)
        {
            if (_window == null)
                return;

            double width = _window.Width;
            // Zero or negative widths, seen while a window is being created or minimized, are
            // ignored.
            if (width <= 0)
                return;

            LastWidthDip = width;

            // Cancel in-flight debouncing timer sequence
            _debounceCts?.Cancel();
            // Each resize replaces the debounce token. Only the most recent width, after 150 ms of
            // quiet, reaches the rebuild step.
            _debounceCts?.Dispose();
            var cts = new CancellationTokenSource();
            _debounceCts = cts;

            // Open idle barrier if it is closed
            if (_idleSignal.Task.IsCompleted)
            {
                // A fresh, incomplete idle signal is created only if the previous one has
                // completed. During a burst of resizes, all callers wait on the same signal.
                _idleSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _ = ProcessDebouncedResizeAsync(width, cts);
        }

        private async Task ProcessDebouncedResizeAsync(double width, CancellationTokenSource cts)
        {
            var token = cts.Token;
            try
            {
                // 150 ms debounce delay during active resize
                await Task.Delay(150, token).ConfigureAwait(false);
                
                // Acquire the rebuild gate
                await _rebuildGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // Await navigations to finish before swapping structures
                    await WaitWhileTransitionActiveAsync().ConfigureAwait(false);

                    // Checked again after waiting for transitions, because a newer resize may have
                    // superseded this one while it waited.
                    if (token.IsCancellationRequested)
                        return;

                    var previousLayout = CurrentLayout;
                    var previousEffectiveRail = EffectiveRail;

                    double clamped = AdaptiveLayoutDecision.ClampToPlatformMinimum(width, GetPlatformMinimumWidthDip());
                    // The previous layout is passed to Resolve, which may use it to keep the
                    // current band near a boundary.
                    var nextLayout = AdaptiveLayoutDecision.Resolve(clamped, previousLayout);
                    var nextEffectiveRail = AdaptiveLayoutDecision.ResolveEffectiveRail(
                        nextLayout.RailBand,
                        RailCollapsedByUser);

                    // If both the layout and the effective rail are unchanged, no event is raised.
                    if (nextLayout == previousLayout && nextEffectiveRail == previousEffectiveRail)
                        return;

                    CurrentLayout = nextLayout;
                    // Subscribers change UI, so the event is raised on the main thread. The gate
                    // is held until the handlers return.
                    await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        RaiseLayoutChanged(previousLayout, nextLayout, previousEffectiveRail, nextEffectiveRail);
                    }).ConfigureAwait(false);
                }
                finally
                {
                    // Released only after a successful wait; cancellation during WaitAsync skips
                    // this inner try.
                    _rebuildGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Gracefully abort superseded or cancelled debouncing sequences
            }
            finally
            {
                // Only close the idle signal if this is still the active debouncing task
                if (ReferenceEquals(_debounceCts, cts))
                {
                    _idleSignal.TrySetResult();
                }
            }
        }

        private void RaiseLayoutChanged(
            AdaptiveLayout previous,
            AdaptiveLayout current,
            NavRailState previousEffectiveRail,
            NavRailState currentEffectiveRail)
        {
            LayoutChanged?.Invoke(
                this,
                new AdaptiveLayoutChangedEventArgs(previous, current, previousEffectiveRail, currentEffectiveRail));
        }

        private static TaskCompletionSource CreateCompletedIdleSignal()
        {
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            tcs.SetResult();
            return tcs;
        }
    }
}
