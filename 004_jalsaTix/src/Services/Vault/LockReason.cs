namespace jalsaTix.Services.Vault;

/// <summary>
/// Why the vault was locked; only Manual is documented as skipping password confirmation.
/// </summary>
public enum LockReason
{
    /// <summary>
    /// Блокировка по действию пользователя (кнопка «Lock») — без подтверждения паролем.
    /// </summary>
    Manual,
    /// <summary>
    /// Сработал таймер бездействия.
    /// </summary>
    Idle,
    /// <summary>
    /// The following four come from system or window events.
    /// </summary>
    WorkstationLocked,
    SessionEnding,
    Suspend,
    WindowClosed,

    /// <summary>Хранилище закрыли перед записью обновления приложения на диск.</summary>
    UpdateInstall,
}
