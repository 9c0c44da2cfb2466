using jalsaTix.ItemDataLib.Subscriptions;

namespace jalsaTix.Subscriptions;

/// <summary>
/// Hydrates <see cref="Subscriptions"/> in-memory state from SecureStorage
/// the first time it is read after process start.
/// </summary>
public static class SubscriptionStateLoader
{
    /// <summary>
    /// Serializes loading so that concurrent first calls read storage only once.
    /// </summary>
    static readonly SemaphoreSlim _gate = new(1, 1);
    static bool _isLoaded;

    /// <summary>
    /// Loads persisted subscription state. Safe to call from any thread,
    /// fast-path after first successful invocation.
    /// </summary>
    public static async Task EnsureLoadedAsync()
    {
        // Unsynchronized fast path; the flag is checked again under the gate.
        if (_isLoaded)
            return;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another caller may have finished loading while this one waited.
            if (_isLoaded)
                return;

            Subscriptions instance = Subscriptions.Instance;
            instance.CurrentSubscriptionId = await SecureStorage.Default.GetAsync("CurrentSubscriptionId") ?? string.Empty;
            instance.CurrentSubscriptionName = await SecureStorage.Default.GetAsync("CurrentSubscriptionName") ?? string.Empty;
            instance.CurrentSubscriptionMaxDevices = int.TryParse(
                await SecureStorage.Default.GetAsync("CurrentSubscriptionMaxDevices"), out int m) ? m : 0;
            instance.CurrentPurchaseId = await SecureStorage.Default.GetAsync("CurrentPurchaseId") ?? string.Empty;
            instance.CurrentSubscriptionSource = await SecureStorage.Default.GetAsync("CurrentSubscriptionSource") ?? string.Empty;
            instance.CurrentSubscriptionType = await SecureStorage.Default.GetAsync("CurrentSubscriptionType") ?? string.Empty;

            DateTime? expiresAt =
                SubscriptionActivityEvaluator.ParseStoredExpiresAt(
                await SecureStorage.Default.GetAsync("CurrentExpiresAt"));
            instance.CurrentExpiresAt = expiresAt ?? DateTime.MinValue;

            // Set only after every read succeeds; a storage error leaves it false so the next call
            // retries.
            _isLoaded = true;
        }
        catch (Exception)
        {
            // Storage failures should not block app startup.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Test hook. Resets the process-wide loaded flag.</summary>
    internal static void ResetForTests()
    {
        // Does not clear the values already loaded into Subscriptions.Instance.
        _isLoaded = false;
    }
}
