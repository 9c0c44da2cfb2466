using System;

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>Результат попытки автоматической конвертации v1→v2 (V019C).</summary>
public sealed class VaultMigrationResult
{
    /// <summary>
    /// Private, so the static factories are the only way to create a result. ErrorReason is set
    /// only by Failed.
    /// </summary>
    private VaultMigrationResult(
        VaultMigrationResultKind kind,
        string? errorReason,
        bool performedConversion = false)
    {
        Kind = kind;
        ErrorReason = errorReason;
        // Completed is the only factory that can set this. Every other kind leaves it false.
        PerformedConversion = performedConversion;
    }

    /// <summary>Тип результата миграции.</summary>
    public VaultMigrationResultKind Kind { get; }

    /// <summary>
    /// Конвертер полностью выполнил V1→V2 транзакцию (или полную recovery после
    /// обрыва), а не только retention-очистку уже-v2 vault.
    /// </summary>
    public bool PerformedConversion { get; }

    /// <summary>Код причины для CLI (без PII).</summary>
    public string? ErrorReason { get; }

    /// <summary>Миграция не требуется.</summary>
    public static VaultMigrationResult NothingToMigrate() =>
        new(VaultMigrationResultKind.NothingToMigrate, null);

    /// <summary>Успешная миграция.</summary>
    /// <param name="performedConversion">
    /// <c>true</c> — была полная V1→V2 транзакция/recovery, <c>false</c> — только
    /// retention-очистка retained-generation.
    /// </param>
    public static VaultMigrationResult Completed(bool performedConversion = false) =>
        new(VaultMigrationResultKind.Completed, null, performedConversion);

    /// <summary>Отложена: недостаточно места.</summary>
    public static VaultMigrationResult DeferredLowSpace() =>
        new(VaultMigrationResultKind.DeferredLowSpace, null);

    /// <summary>Ошибка миграции.</summary>
    /// <param name="reason">Код причины.</param>
    public static VaultMigrationResult Failed(string reason) =>
        new(VaultMigrationResultKind.Failed, reason);
}

/// <summary>Симуляция обрыва процесса конвертации в тестовом hook'е (TC-LC-36).</summary>
public sealed class VaultMigrationSimulatedCrashException : Exception
{
    /// <summary>
    /// Carries the step the simulated crash followed, so a test can check recovery resumes from
    /// that point.
    /// </summary>
    public VaultMigrationSimulatedCrashException(VaultMigrationStep step)
        : base($"Симуляция обрыва процесса конвертации после шага {step} (тестовый hook, TC-LC-36).")
    {
        Step = step;
    }

    public VaultMigrationStep Step { get; }
}
