// ---------------------------------------------------------
// Auto-lock за Windows. Заключва хранилището при:
//   1. Липса на активност в прозореца ≥ N минути (idle timer).
//   2. Заключване на работната станция (Win+L), изход от сесията
//      или прекъсване на конзолна/отдалечена сесия.
//   3. Край на Windows сесията и преминаване в sleep.
//
// Дали да се заключи решава AutoLockDecision. Самото заключване
// минава през VaultLockService.LockAsync.
// ---------------------------------------------------------

using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Services;
using jalsaTix.Services.Vault;

namespace jalsaTix.Windows;

/// <summary>
/// Windows-специфичен auto-lock на хранилището. Следи за активност в
/// прозореца и за системните събития на сесията и захранването.
/// </summary>
public sealed class WindowsAutoLockService
{
    /// <summary>
    /// Created from the MAUI dispatcher, so ticks run on the UI thread. Stays null when
    /// Application.Current is null; then only the session and power events can lock.
    /// </summary>
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _timer;
    private Microsoft.Maui.Controls.Window? _window;
    private UIElement? _rootElement;
    private KeyEventHandler? _keyHandler;
    private PointerEventHandler? _pointerPressedHandler;
    private PointerEventHandler? _pointerWheelHandler;
    private bool _isStarted;
    /// <summary>
    /// Guards _isStarted and _lastActivityUtc. SystemEvents handlers can run on a different thread
    /// from the UI input handlers that stamp activity.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Интервал, през който се проверява idle-състоянието.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);

    /// <summary>Глобалната единствена инстанция на Windows auto-lock-а.</summary>
    public static WindowsAutoLockService Instance { get; } = new();

    /// <summary>UTC-time на последна потребителска активност в app-а.</summary>
    private DateTime _lastActivityUtc = DateTime.UtcNow;

    /// <summary>
    /// Дали при последната проверка хранилището беше заключено. Служи за
    /// разпознаване на свежо отключване (заключено → отключено между
    /// проверките). Тогава idle-таймерът се нулира, за да не се заключи
    /// хранилището веднага след отключването.
    /// </summary>
    private bool _wasLockedAtLastCheck = true;

    /// <summary>
    /// Private so that Instance is the only object. Start and Stop keep state for exactly one
    /// window.
    /// </summary>
    private WindowsAutoLockService() { }

    /// <summary>
    /// Започва мониторинга: закача input handler-ите, системните събития и timer-а.
    /// Идемпотентна — повторно извикване не закача нищо второ път.
    /// </summary>
    public void Start(Microsoft.Maui.Controls.Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        lock (_gate)
        {
            // A second Start returns here, even with a different window. Handlers stay bound to
            // the first window until Stop.
            if (_isStarted) return;
            _isStarted = true;
            _window = window;
            _lastActivityUtc = DateTime.UtcNow;
        }

        // Runs outside the lock. If the window has no platform handler yet, nothing is attached
        // and only window activation counts as activity.
        AttachInputHandlers(window);

        // Активирането на прозореца се брои за потребителска активност.
        window.Activated += OnWindowActivated;

        // Windows session-evt:
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.SessionEnding += OnSessionEnding;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // The interval is fixed at 15 seconds, so an idle lock can fire up to one interval after
        // the configured minutes have passed.
        _timer = Microsoft.Maui.Controls.Application.Current?.Dispatcher.CreateTimer();
        if (_timer is not null)
        {
            _timer.Interval = CheckInterval;
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }
    }

    /// <summary>
    /// Спира мониторинга и освобождава всички хендлъри.
    /// Идемпотентна.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (!_isStarted) return;
            // The flag is cleared before teardown, so a concurrent second Stop returns early
            // instead of unsubscribing twice.
            _isStarted = false;
        }

        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }

        // Static SystemEvents keep this instance referenced until it unsubscribes, so Stop must
        // remove every handler that Start added.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.SessionEnding -= OnSessionEnding;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;

        if (_window is not null)
        {
            _window.Activated -= OnWindowActivated;
            _window = null;
        }

        DetachInputHandlers();
    }

    /// <summary>
    /// Отбелязва потребителска активност „сега“. Може да се вика и отвън
    /// за input, който не минава през root елемента на прозореца.
    /// </summary>
    public void ResetIdleTimer()
    {
        lock (_gate)
        {
            _lastActivityUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Прилага незабавно променени настройки за auto-lock, като прави
    /// една проверка извън графика на timer-а.
    /// </summary>
    public void ReloadSettings()
    {
        // Интервалът се чете наново при всяка проверка, затова е
        // достатъчна една извънредна оценка.
        Evaluate(OsLockTrigger.None);
    }

    // -----------------------------------------------------------------
    // Event handlers
    // -----------------------------------------------------------------

    private void OnTimerTick(object? sender, EventArgs e)
    {
        Evaluate(OsLockTrigger.None);
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Активирането на прозореца означава, че потребителят е в
        // app-а — нулираме idle-а.
        ResetIdleTimer();
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Само причини, при които потребителят вече не е на работната
        // станция (Win+L, изход от сесията, прекъсване на сесията).
        switch (e.Reason)
        {
            // Workstation lock and the three cases below share one trigger, so they all report
            // LockReason.WorkstationLocked.
            case SessionSwitchReason.SessionLock:
                Evaluate(OsLockTrigger.WorkstationLocked);
                break;

            case SessionSwitchReason.SessionLogoff:
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
                Evaluate(OsLockTrigger.WorkstationLocked);
                break;

            // Unlock, logon and connect reasons never lock.
            default:
                return;
        }
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        Evaluate(OsLockTrigger.SessionEnding);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            Evaluate(OsLockTrigger.Suspend);
        }
    }

    private void Evaluate(OsLockTrigger trigger)
    {
        // Read once, so the grace check and the lock decision see the same state.
        var locked = VaultLockService.IsLocked;

        // Свежо отключване между две проверки не бива да заключва
        // веднага — idle-ът започва да се брои отначало.
        var isFreshUnlock = AutoLockDecision.IsFreshUnlockGracePeriod(_wasLockedAtLastCheck, locked, trigger);
        // Updated before the early return, so the grace applies only to the first check after an
        // unlock.
        _wasLockedAtLastCheck = locked;

        if (isFreshUnlock)
        {
            // Нулираме idle-timer stamp-а към "сега" и излизаме без заключване.
            ResetIdleTimer();
            return;
        }

        TimeSpan idle;
        lock (_gate)
        {
            // For example, activity 9 minutes 50 seconds ago gives an idle time of 9:50; with a
            // 10-minute setting the next tick does not lock yet.
            idle = DateTime.UtcNow - _lastActivityUtc;
        }

        var unlocked = !locked;
        // Read on every evaluation, which is why ReloadSettings needs no stored copy.
        var minutes = WindowsAutoLockSettings.GetMinutes();
        if (!AutoLockDecision.ShouldLock(unlocked, idle, minutes, trigger))
        {
            return;
        }

        // A trigger of None means a timer or settings check, so the reason is Idle.
        var reason = trigger switch
        {
            OsLockTrigger.SessionEnding => LockReason.SessionEnding,
            OsLockTrigger.WorkstationLocked => LockReason.WorkstationLocked,
            OsLockTrigger.Suspend => LockReason.Suspend,
            _ => LockReason.Idle,
        };
        // The returned task is not awaited; Evaluate returns before the lock completes.
        VaultLockService.LockAsync(reason);
    }

    private void AttachInputHandlers(Microsoft.Maui.Controls.Window window)
    {
        var winUiWindow = window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (winUiWindow?.Content is not UIElement rootElement) return;

        _rootElement = rootElement;

        // Kept in fields so that RemoveHandler gets the same delegate instances that AddHandler
        // received.
        _keyHandler = (_, _) => ResetIdleTimer();
        _pointerPressedHandler = (_, _) => ResetIdleTimer();
        _pointerWheelHandler = (_, _) => ResetIdleTimer();

        // handledEventsToo makes keys and clicks that a control has already handled still count as
        // activity.
        rootElement.AddHandler(UIElement.KeyDownEvent, _keyHandler, handledEventsToo: true);
        rootElement.AddHandler(UIElement.PointerPressedEvent, _pointerPressedHandler, handledEventsToo: true);
        rootElement.AddHandler(UIElement.PointerWheelChangedEvent, _pointerWheelHandler, handledEventsToo: true);
    }

    private void DetachInputHandlers()
    {
        // Null when attaching found no WinUI root, so there is nothing to remove.
        if (_rootElement is null) return;

        if (_keyHandler is not null)
        {
            _rootElement.RemoveHandler(UIElement.KeyDownEvent, _keyHandler);
        }
        if (_pointerPressedHandler is not null)
        {
            _rootElement.RemoveHandler(UIElement.PointerPressedEvent, _pointerPressedHandler);
        }
        if (_pointerWheelHandler is not null)
        {
            _rootElement.RemoveHandler(UIElement.PointerWheelChangedEvent, _pointerWheelHandler);
        }

        _rootElement = null;
        _keyHandler = null;
        _pointerPressedHandler = null;
        _pointerWheelHandler = null;
    }
}
