using jalsaTix.Services.Vault;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Глобальная подписка карт/TOTP-страниц: по <see cref="VaultLockService.Locked"/> снимает
/// все гарды захвата экрана на главном потоке. Идемпотентна; сервис лока статический,
/// так что подписка живёт весь процесс.
/// </summary>
public static class CardsTotpLockHandler
{
    private static bool s_subscribed;

    public static void EnsureSubscribed()
    {
        // The unsynchronized flag assumes calls from one thread; two racing calls could subscribe
        // twice.
        if (s_subscribed)
        {
            return;
        }

        s_subscribed = true;
        VaultLockService.Locked += OnLocked;
    }

    private static void OnLocked(object? sender, LockReason reason)
    {
        // Dispatched to the main thread because Locked may be raised from any thread and the
        // guards touch UI state.
        MainThread.BeginInvokeOnMainThread(ScreenCaptureGuard.ReleaseAll);
    }
}
