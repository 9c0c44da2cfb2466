/*
 * Shared base for view models. It provides property-change notification through SetProperty and
 * helpers that run actions on the main thread, falling back to the calling thread when no
 * dispatcher is available. Static members hold one data store, one unlock context and one device
 * key store for the whole process, and the vault factories are built from these same instances.
 * Writes handed to TrackPendingWrite are recorded until they finish, so callers can check
 * HasPendingWrites or wait for them with a timeout. The static constructor wires the store to the
 * shared unlock context and turns discount-card changes into quick-access refresh requests.
 */
using System.Threading;
using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Services;
using jalsaTix.Services.QuickAccess;
using jalsaTix.Services.Vault;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace jalsaTix.ViewModels;

/// <summary>
/// Базовый класс ViewModel
/// </summary>
public class BaseViewModel : INotifyPropertyChanged
{
    // Объект синхронизации для установки свойств
    object lockBusy = new();
    /// <summary>
    /// Read and written only inside the IsBusy accessors, under lockBusy.
    /// </summary>
    bool isBusy = false;
    string title = string.Empty;

    /// <summary>
    /// Default pulse length used when SafeVibrate is called without a duration.
    /// </summary>
    public static TimeSpan VibrationTime => TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Does nothing on devices that report no vibration support, so callers need no platform
    /// checks.
    /// </summary>
    public static void SafeVibrate(TimeSpan? duration = null)
    {
        if (Vibration.Default.IsSupported)
            Vibration.Default.Vibrate(duration ?? VibrationTime);
    }

    /// <summary>
    /// Выполняет действие на главном потоке, дожидаясь его окончания. Если MAUI-диспетчер
    /// недоступен (MainThread.IsMainThread бросает InvalidOperationException),
    /// действие выполняется напрямую на вызывающем потоке.
    /// </summary>
    public static async Task RunOnMainThreadAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // The fallback runs the action only if it has not started yet. An
        // InvalidOperationException thrown by the action itself therefore propagates instead of
        // running the action a second time.
        bool started = false;
        try
        {
            if (MainThread.IsMainThread)
            {
                started = true;
                action();
                return;
            }

            // started is set inside the dispatched lambda, so exceptions raised by the action
            // reach the caller through the awaited task.
            await MainThread.InvokeOnMainThreadAsync(() => { started = true; action(); });
        }
        catch (InvalidOperationException) when (!started)
        {
            action();
        }
    }

    /// <summary>
    /// Выполняет действие на главном потоке без ожидания. Если диспетчер недоступен,
    /// действие выполняется напрямую на вызывающем потоке.
    /// </summary>
    public static void BeginOnMainThread(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        bool started = false;
        try
        {
            if (MainThread.IsMainThread)
            {
                started = true;
                action();
                return;
            }

            // Only queues the action. An InvalidOperationException from queuing leaves started
            // false and runs the action inline, while failures inside the queued action never
            // surface here.
            MainThread.BeginInvokeOnMainThread(action);
        }
        catch (InvalidOperationException) when (!started)
        {
            action();
        }
    }

    /// <summary>
    /// Общий для всех VM блокировщик ключа хранилища. Сервисы и данные должны брать ключ
    /// из этого же экземпляра.
    /// </summary>
    public static UnlockContext SharedUnlockContext { get; } = new();

    /// <summary>
    /// Single key store instance, passed to both vault factories below together with the same
    /// unlock context.
    /// </summary>
    public static IDeviceKeyStore SharedDeviceKeyStore { get; } = new DeviceKeyStore();

    /// <summary>
    /// Holds unfinished writes and also serves as the lock object for every access to itself.
    /// </summary>
    readonly static HashSet<Task> s_pendingWrites = new();

    /// <summary>
    /// Opened from the static field initializer, which runs before the static constructor body that
    /// attaches the unlock context.
    /// </summary>
    readonly static UniDataStore commonDataStore = new(FileDataStore.GetDatabasePath());

    static BaseViewModel()
    {
        commonDataStore.UnlockContext = SharedUnlockContext;
        commonDataStore.DiscountCardsChanged += (_, _) =>
            DiscountQuickAccessService.RequestRefresh(DiscountMirrorRefreshReason.CardsChanged);
    }

    public UniDataStore DataStore => commonDataStore;

    public static UniDataStore SharedDataStore => commonDataStore;

    /// <summary>
    /// Закрывает общее SQLite-соединение.
    /// </summary>
    public static void CloseSharedDataStore() => commonDataStore.CloseDB();

    public static bool HasPendingWrites
    {
        get
        {
            lock (s_pendingWrites)
            {
                return s_pendingWrites.Count > 0;
            }
        }
    }

    /// <summary>
    /// Returns the same task, so callers await it as before. An already completed task is never
    /// recorded.
    /// </summary>
    public static Task<T> TrackPendingWrite<T>(Task<T> write)
    {
        if (write.IsCompleted)
        {
            return write;
        }

        lock (s_pendingWrites)
        {
            s_pendingWrites.Add(write);
        }

        // If the write finishes between the IsCompleted check and Add, the continuation still runs
        // at once and removes it. ExecuteSynchronously makes the removal happen as soon as the
        // task completes.
        _ = write.ContinueWith(
            completed =>
            {
                lock (s_pendingWrites)
                {
                    s_pendingWrites.Remove(completed);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return write;
    }

    public static async Task WaitForPendingWritesAsync(TimeSpan timeout)
    {
        Task[] writes;
        lock (s_pendingWrites)
        {
            // Takes a snapshot under the lock, so writes tracked after this point are not awaited
            // by this call.
            writes = s_pendingWrites.ToArray();
        }

        if (writes.Length == 0)
        {
            return;
        }

        try
        {
            // When the timeout passes, WaitAsync throws a TimeoutException. The writes themselves
            // keep running.
            await Task.WhenAll(writes).WaitAsync(timeout);
        }
        catch (Exception)
        {
            // Ошибки и таймаут ожидания игнорируются.
        }
    }

    public static VaultKeyService CreateSharedVaultKeyService() =>
        new VaultKeyService(
            commonDataStore.DatabasePath,
            SharedDeviceKeyStore,
            SharedUnlockContext);

    public static VaultStartupCoordinator CreateSharedStartupCoordinator() =>
        new VaultStartupCoordinator(
            commonDataStore.DatabasePath,
            SharedDeviceKeyStore,
            SharedUnlockContext,
            observer: DiscountQuickAccessService.ConversionObserver);

    public bool IsBusy
    {
        get { lock (lockBusy) { return isBusy; } }
        // SetProperty raises PropertyChanged while the lock is held, so handlers run under
        // lockBusy.
        set { lock (lockBusy) { SetProperty(ref isBusy, value); } }
    }

    public string Title
    {
        get => title;
        set { SetProperty(ref title, value); }
    }

    public void CategoriesChanged()
    {
        // Raises a change under the fixed name CategoriesListView, whatever the calling member's
        // name is.
        OnPropertyChanged("CategoriesListView");
    }

    public void RaiseAllProperties()
    {
        // A null property name tells bindings that every property of the object may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    protected bool SetProperty<T>(ref T backingStore, T value,
        [CallerMemberName] string propertyName = "",
        Action? onChanged = null)
    {
        // Equal values, compared with the type's default comparer, leave the field untouched and
        // raise no event, and the method returns false.
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        // onChanged runs after the new value is stored and before PropertyChanged is raised.
        onChanged?.Invoke();
        OnPropertyChanged(propertyName);
        return true;
    }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    #endregion
}
