namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Решение старта о pending-апдейте.
/// </summary>
/// <param name="Pending">Действующее pending после обработки.</param>
/// <param name="Notice">Отметка для следующего открытия.</param>
/// <param name="DeleteInstallerFiles">Нужно ли чистить папку установщика.</param>
/// <param name="VerificationFailed">Проверка установленного обновления не сошлась.</param>
/// <param name="ProcessedResultMode">Режим результата обработанного pending.</param>
public sealed record StartupProcessing(
    UpdatePendingState? Pending,
    PendingNotice Notice,
    bool DeleteInstallerFiles,
    bool VerificationFailed,
    string? ProcessedResultMode);

/// <summary>Выбор действия установки при старте.</summary>
/// <param name="Pending">Действующее pending.</param>
/// <param name="Action">Выбранное действие установки.</param>
/// <param name="VerificationFailed">Проверка установленного обновления не сошлась.</param>
public sealed record StartupChoice(
    UpdatePendingState? Pending,
    StartupInstallAction Action,
    bool VerificationFailed);

/// <summary>Результат обработки неудачного запуска установщика.</summary>
/// <param name="Pending">Действующее pending после обработки.</param>
/// <param name="Notice">Отметка для следующего открытия.</param>
public sealed record LaunchFailureResult(
    UpdatePendingState? Pending,
    PendingNotice Notice);
