using System;

namespace jalsaTix.ItemDataLib.Crypto;

/// <summary>
/// Проверка наличия памяти процесса перед запуском Argon2id.
/// </summary>
public interface IKdfMemoryGuard
{
    bool HasHeadroomFor(long requiredBytes);
}

/// <summary>
/// Чистая математика запаса памяти без чтения среды: памяти достаточно, если система не
/// сообщает о нехватке и доступно не меньше требуемого плюс резерв.
/// </summary>
public static class KdfMemoryHeadroom
{
    /// <summary>
    /// 64 MiB kept free on top of the Argon2 memory.
    /// </summary>
    public const long ReserveBytes = 64L * 1024 * 1024;

    public static bool IsSufficient(long availableBytes, bool isLowMemory, long requiredBytes)
    {
        if (isLowMemory)
        {
            return false;
        }
        // Example: 65536 KiB needs 64 MiB plus 64 MiB reserve, so at least 134217728 bytes
        // available.
        return availableBytes >= requiredBytes + ReserveBytes;
    }
}

/// <summary>
/// Нехватка памяти для Argon2id сообщается явным исключением вместо ложной ошибки
/// «неверный пароль». <see cref="RequiredBytes"/> — требуемый объём памяти Argon2id.
/// </summary>
public sealed class KdfInsufficientMemoryException : Exception
{
    public long RequiredBytes { get; }

    public KdfInsufficientMemoryException(long requiredBytes)
        : base($"Недостаточно памяти для Argon2id: требуется {requiredBytes} байт.")
    {
        RequiredBytes = requiredBytes;
    }

    // Конструктор с внутренним исключением (например, OutOfMemoryException) сохраняет его стек.
    public KdfInsufficientMemoryException(long requiredBytes, Exception innerException)
        : base($"Недостаточно памяти для Argon2id: требуется {requiredBytes} байт.", innerException)
    {
        RequiredBytes = requiredBytes;
    }
}

/// <summary>
/// Пара «политика параметров + дериватор» для vault и экспорта.
/// </summary>
public sealed class KdfOptions
{
    public Argon2ParameterPolicy Policy { get; }
    public IPasswordKeyDerivation KeyDerivation { get; }

    public KdfOptions(Argon2ParameterPolicy policy, IPasswordKeyDerivation? keyDerivation = null)
    {
        Policy = policy ?? throw new ArgumentNullException(nameof(policy));
        // По умолчанию используется разделяемый дериватор.
        KeyDerivation = keyDerivation ?? Argon2idKeyDerivation.Shared;
    }

    /// <summary>Параметры vault и экспорта с разделяемым дериватором.</summary>
    public static KdfOptions Vault { get; } = new(Argon2ParameterPolicy.Vault);
    public static KdfOptions Export { get; } = new(Argon2ParameterPolicy.Export);
}
