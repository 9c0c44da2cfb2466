namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Сигнал «список TOTP устарел; обновить».
/// </summary>
public static class TotpDataEvents
{
    public static event EventHandler? Changed;

    public static void RaiseChanged()
    {
        // Static event: subscribers that do not unsubscribe stay referenced.
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
