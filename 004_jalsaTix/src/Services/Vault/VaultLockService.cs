using jalsaTix.ViewModels;

namespace jalsaTix.Services.Vault;

/// <summary>
/// Блокирует хранилище: дожидается незавершенных записей, стирает DEK сессии, закрывает
/// соединение с базой, сообщает подписчикам <see cref="Locked"/> и показывает экран входа.
/// </summary>
public static class VaultLockService
{
    /// <summary>Same bound App gives pending writes before it shows the lock screen.</summary>
    private static readonly TimeSpan PendingWritesTimeout = TimeSpan.FromSeconds(3);

    private static readonly SemaphoreSlim s_gate = new(1, 1);

    /// <summary>Raised after the key is dropped, on the thread that locked.</summary>
    public static event EventHandler<LockReason>? Locked;

    /// <summary>Raised before pending writes are awaited, so a view can start saving what was typed in it.</summary>
    public static event EventHandler<LockReason>? Locking;

    public static bool IsLocked => !BaseViewModel.SharedUnlockContext.IsUnlocked;

    public static async Task LockAsync(LockReason reason)
    {
        await s_gate.WaitAsync();
        try
        {
            // Nothing is held while locked, so a second lock (say, the idle timer on the lock
            // screen) does nothing.
            if (IsLocked)
                return;

            Locking?.Invoke(null, reason);
            await BaseViewModel.WaitForPendingWritesAsync(PendingWritesTimeout);
            BaseViewModel.SharedUnlockContext.Clear();
            BaseViewModel.CloseSharedDataStore();
        }
        finally
        {
            s_gate.Release();
        }

        Locked?.Invoke(null, reason);

        // The window is going away on these two, so no lock screen is built for it.
        if (reason is LockReason.WindowClosed or LockReason.UpdateInstall)
            return;

        if (Application.Current is App app)
            await app.ShowLockRootPageAsync();
    }
}
