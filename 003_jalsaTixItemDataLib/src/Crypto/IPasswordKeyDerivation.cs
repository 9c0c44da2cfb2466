/*
 * Turns a UTF-8 password and a salt into a repeatable Argon2id key, and decides which Argon2id
 * parameter sets may be written and which are accepted on read. Argon2idKeyDerivation first
 * validates its inputs. It then asks a memory guard whether the process can spare the requested
 * memory, and runs either the Konscious Argon2id core or an injected test function, turning
 * out-of-memory failures into KdfInsufficientMemoryException. Argon2ParameterPolicy holds write,
 * minimum and maximum parameter sets, validates them when it is built, and grades incoming
 * parameters through Check. The Shared instance reads its guard from a static field that
 * ConfigureSharedMemoryGuard can replace at any time.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using Konscious.Security.Cryptography;

namespace jalsaTix.ItemDataLib.Crypto;

/// <summary>
/// Детерминированный Argon2id: одинаковые пароль, соль и параметры всегда дают одинаковый ключ.
/// <c>DeriveKey</c> — публичная тонкая обёртка над <see cref="DeriveRaw"/>;
/// <see cref="DeriveRaw"/> дополнительно передаёт в Argon2id необязательные
/// <c>KnownSecret</c>/<c>AssociatedData</c>.
/// </summary>
public sealed class Argon2idKeyDerivation : IPasswordKeyDerivation
{
    /// <summary>
    /// Default deriver for KdfOptions. Its own _memoryGuard is never read, because EffectiveGuard
    /// sends this instance to the static override.
    /// </summary>
    public static Argon2idKeyDerivation Shared { get; } = new();

    private readonly IKdfMemoryGuard _memoryGuard;
    // Тестовая подмена ядра Argon2id.
    private readonly Func<byte[], byte[], Argon2Parameters, int, byte[]>? _coreOverride;

    /// <summary>
    /// A null guard falls back to UnlimitedKdfMemoryGuard.Instance, so the memory check always
    /// passes unless a real guard is supplied.
    /// </summary>
    public Argon2idKeyDerivation(IKdfMemoryGuard? memoryGuard = null)
    {
        _memoryGuard = memoryGuard ?? UnlimitedKdfMemoryGuard.Instance;
    }

    // Тестовый конструктор: вместо Konscious вызывается переданная функция ядра.
    internal Argon2idKeyDerivation(IKdfMemoryGuard memoryGuard, Func<byte[], byte[], Argon2Parameters, int, byte[]> coreOverride)
    {
        // A null memoryGuard is tolerated here, as in the public constructor, but a null core
        // function is rejected.
        _memoryGuard = memoryGuard ?? UnlimitedKdfMemoryGuard.Instance;
        _coreOverride = coreOverride ?? throw new ArgumentNullException(nameof(coreOverride));
    }

    /// <summary>
    /// Задаёт защиту памяти для разделяемого экземпляра <see cref="Shared"/>.
    /// </summary>
    public static void ConfigureSharedMemoryGuard(IKdfMemoryGuard memoryGuard)
    {
        // Null is refused so that EffectiveGuard never yields null for Shared.
        ArgumentNullException.ThrowIfNull(memoryGuard);
        // Callers that already hold Shared pick up the new guard on their next derivation.
        s_sharedMemoryGuardOverride = memoryGuard;
    }

    // Разделяемый экземпляр (Shared) читает защиту памяти из статического поля при каждом
    // вызове, так что переопределение действует и после получения экземпляра.
    // Отдельные экземпляры используют собственную защиту.
    private IKdfMemoryGuard EffectiveGuard =>
        ReferenceEquals(this, Argon2idKeyDerivation.Shared) ? s_sharedMemoryGuardOverride : _memoryGuard;

    /// <summary>
    /// Volatile, so a guard set on one thread is read by derivations running on other threads. It
    /// starts as the unlimited guard.
    /// </summary>
    private static volatile IKdfMemoryGuard s_sharedMemoryGuardOverride = UnlimitedKdfMemoryGuard.Instance;

    /// <summary>
    /// Plain password derivation: neither KnownSecret nor AssociatedData is set on Argon2id.
    /// </summary>
    public byte[] DeriveKey(byte[] passwordUtf8, byte[] salt, Argon2Parameters parameters, int keyLengthBytes)
        => DeriveRaw(passwordUtf8, salt, parameters, keyLengthBytes, knownSecret: null, associatedData: null);

    /// <summary>
    /// Детерминированный Argon2id с необязательными <paramref name="knownSecret"/> и
    /// <paramref name="associatedData"/>; <c>null</c> — соответствующее поле не задаётся.
    /// </summary>
    internal byte[] DeriveRaw(
        byte[] passwordUtf8, byte[] salt, Argon2Parameters parameters, int keyLengthBytes,
        byte[]? knownSecret, byte[]? associatedData)
    {
        ArgumentNullException.ThrowIfNull(passwordUtf8);
        ArgumentNullException.ThrowIfNull(salt);
        // Salts shorter than 8 bytes are rejected before any other work, including the memory
        // check.
        if (salt.Length < 8)
        {
            throw new ArgumentException("Соль должна быть не короче 8 байт.", nameof(salt));
        }
        // The key length must lie in 4..1024 bytes inclusive, so 3 or 1025 throws.
        if (keyLengthBytes < 4 || keyLengthBytes > 1024)
        {
            throw new ArgumentException("Длина ключа должна быть в диапазоне [4; 1024] байт.", nameof(keyLengthBytes));
        }
        // Argon2id needs at least 8 KiB per lane. With Parallelism 4, MemoryKiB 31 throws and 32
        // passes. A zero Parallelism or Iterations also throws.
        if (parameters.Parallelism < 1 || parameters.Iterations < 1 || parameters.MemoryKiB < 8 * parameters.Parallelism)
        {
            throw new ArgumentException("Параметры Argon2id не удовлетворяют минимальным требованиям алгоритма.", nameof(parameters));
        }

        // Проверка запаса памяти до запуска Argon2id.
        long requiredBytes = (long)parameters.MemoryKiB * 1024L;
        // requiredBytes is computed in long arithmetic, so 65536 KiB gives 67,108,864 bytes. The
        // guard judges this figure, and the exception reports it.
        if (!EffectiveGuard.HasHeadroomFor(requiredBytes))
        {
            throw new KdfInsufficientMemoryException(requiredBytes);
        }

        // OutOfMemoryException (в том числе внутри AggregateException) сообщается как
        // KdfInsufficientMemoryException; после каждого вызова выполняется GC.Collect().
        try
        {
            // The test core receives only the password, salt, parameters and length. knownSecret
            // and associatedData do not reach it.
            if (_coreOverride is not null)
            {
                return DeriveCoreViaOverride(passwordUtf8, salt, parameters, keyLengthBytes);
            }
            return DeriveCore(passwordUtf8, salt, parameters, keyLengthBytes, knownSecret, associatedData);
        }
        catch (OutOfMemoryException mem)
        {
            // The original exception is kept as the inner exception, so callers see a memory
            // failure rather than a wrong key.
            throw new KdfInsufficientMemoryException(requiredBytes, mem);
        }
        catch (AggregateException agg)
        {
            // Flatten unwraps nested aggregates, and only the first OutOfMemoryException found is
            // attached.
            OutOfMemoryException? mem = agg.Flatten().InnerExceptions.OfType<OutOfMemoryException>().FirstOrDefault();
            if (mem != null)
            {
                throw new KdfInsufficientMemoryException(requiredBytes, mem);
            }
            // An aggregate with no out-of-memory inner exception is rethrown unchanged.
            throw;
        }
        finally
        {
            // Runs on success and on every failure path, so a forced collection follows each
            // derivation, including rejected-memory ones thrown inside the try.
            GC.Collect();
        }
    }

    // Тестовая подмена: вызывается переданная функция вместо Konscious Argon2id.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private byte[] DeriveCoreViaOverride(byte[] passwordUtf8, byte[] salt, Argon2Parameters parameters, int keyLengthBytes)
        => _coreOverride!(passwordUtf8, salt, parameters, keyLengthBytes);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static byte[] DeriveCore(byte[] passwordUtf8, byte[] salt, Argon2Parameters parameters, int keyLengthBytes, byte[]? knownSecret, byte[]? associatedData)
    {
        // The Argon2id instance is disposed when the method returns. MemorySize takes KiB,
        // matching Argon2Parameters.MemoryKiB directly.
        using var algorithm = new Argon2id(passwordUtf8)
        {
            Salt = salt,
            MemorySize = parameters.MemoryKiB,
            Iterations = parameters.Iterations,
            DegreeOfParallelism = parameters.Parallelism
        };
        // A null leaves this optional input unset. Any non-null array is assigned as given.
        if (knownSecret is not null)
        {
            algorithm.KnownSecret = knownSecret;
        }
        if (associatedData is not null)
        {
            algorithm.AssociatedData = associatedData;
        }
        // Blocks the calling thread until the asynchronous computation completes, and returns
        // keyLengthBytes bytes.
        return algorithm.GetBytesAsync(keyLengthBytes).GetAwaiter().GetResult();
    }
}

/// <summary>
/// Политика Argon2id-параметров: параметры записи и допустимый диапазон
/// <c>[minimum; maximum]</c> при чтении.
/// </summary>
public sealed class Argon2ParameterPolicy
{
    /// <summary>Абсолютная граница <c>m≥19456 KiB; t≥2; p≥1</c>; <c>minimum</c> политики
    /// не опускается ниже неё.</summary>
    public static Argon2Parameters AbsoluteMinimum { get; } = new(MemoryKiB: 19456, Iterations: 2, Parallelism: 1);

    /// <summary>Политика параметров vault.</summary>
    public static Argon2ParameterPolicy Vault { get; } = new(
        write: new Argon2Parameters(MemoryKiB: 65536, Iterations: 3, Parallelism: 4),
        minimum: AbsoluteMinimum,
        maximum: new Argon2Parameters(MemoryKiB: 262144, Iterations: 10, Parallelism: 8));

    /// <summary>Политика параметров экспорта.</summary>
    public static Argon2ParameterPolicy Export { get; } = new(
        write: new Argon2Parameters(MemoryKiB: 131072, Iterations: 3, Parallelism: 4),
        minimum: AbsoluteMinimum,
        maximum: new Argon2Parameters(MemoryKiB: 262144, Iterations: 10, Parallelism: 8));

    /// <summary>
    /// Write is the parameter set for new data. Minimum and Maximum are the bounds Check applies.
    /// </summary>
    public Argon2Parameters Write { get; }
    public Argon2Parameters Minimum { get; }
    public Argon2Parameters Maximum { get; }

    /// <summary>
    /// Public policies must respect AbsoluteMinimum. Vault and Export pass: their minimum equals
    /// it, and their write sets 65536/3/4 and 131072/3/4 lie inside the bounds and are multiples of
    /// 16 KiB.
    /// </summary>
    public Argon2ParameterPolicy(Argon2Parameters write, Argon2Parameters minimum, Argon2Parameters maximum)
    {
        ValidateConstruction(write, minimum, maximum, enforceAbsoluteMinimum: true);
        Write = write;
        Minimum = minimum;
        Maximum = maximum;
    }

    /// <summary>
    /// Skips all validation. The unused bool only selects this overload, which is called solely
    /// from CreateForTests after its own checks.
    /// </summary>
    private Argon2ParameterPolicy(Argon2Parameters write, Argon2Parameters minimum, Argon2Parameters maximum, bool _)
    {
        Write = write;
        Minimum = minimum;
        Maximum = maximum;
    }

    /// <summary>
    /// Тестовая политика: повторяет структурную валидацию (<see cref="ValidateConstruction"/>),
    /// но не требует соблюдения <see cref="AbsoluteMinimum"/>.
    /// </summary>
    internal static Argon2ParameterPolicy CreateForTests(Argon2Parameters write, Argon2Parameters minimum, Argon2Parameters maximum)
    {
        // Runs the same structural checks without AbsoluteMinimum, so tests can use small memory
        // values.
        ValidateConstruction(write, minimum, maximum, enforceAbsoluteMinimum: false);
        return new Argon2ParameterPolicy(write, minimum, maximum, true);
    }

    private static void ValidateConstruction(Argon2Parameters write, Argon2Parameters minimum, Argon2Parameters maximum, bool enforceAbsoluteMinimum)
    {
        // Every component of all three sets must be at least 1.
        if (write.MemoryKiB < 1 || write.Iterations < 1 || write.Parallelism < 1
            || minimum.MemoryKiB < 1 || minimum.Iterations < 1 || minimum.Parallelism < 1
            || maximum.MemoryKiB < 1 || maximum.Iterations < 1 || maximum.Parallelism < 1)
        {
            throw new ArgumentException("Все компоненты write, minimum и maximum должны быть не меньше 1.");
        }
        if (enforceAbsoluteMinimum)
        {
            Argon2Parameters absolute = AbsoluteMinimum;
            // Each component of minimum is compared on its own. For example, MemoryKiB 16384 fails
            // even with 5 iterations.
            if (minimum.MemoryKiB < absolute.MemoryKiB || minimum.Iterations < absolute.Iterations
                || minimum.Parallelism < absolute.Parallelism)
            {
                throw new ArgumentException("Нижняя граница политики не может быть ниже Argon2ParameterPolicy.AbsoluteMinimum (BR-VLT-002).");
            }
        }
        // Each write component must lie inside its own minimum..maximum range.
        if (write.MemoryKiB < minimum.MemoryKiB || write.MemoryKiB > maximum.MemoryKiB
            || write.Iterations < minimum.Iterations || write.Iterations > maximum.Iterations
            || write.Parallelism < minimum.Parallelism || write.Parallelism > maximum.Parallelism)
        {
            throw new ArgumentException("Параметры записи (write) должны лежать между minimum и maximum покомпонентно.");
        }
        // Память записи должна быть кратна 4 × Parallelism.
        if (write.MemoryKiB % (4 * write.Parallelism) != 0)
        {
            // Parallelism 4 with 65536 KiB passes (65536 % 16 = 0), while 65540 KiB lands here.
            throw new ArgumentException("Память записи должна быть кратна 4 × Parallelism (раскладка памяти RFC 9106).");
        }
    }

    /// <summary>
    /// Minimum bounds are tested first, so a set below on one component and above on another is
    /// reported as BelowMinimum.
    /// </summary>
    public Argon2ParameterCheck Check(Argon2Parameters parameters)
    {
        if (parameters.MemoryKiB < Minimum.MemoryKiB
            || parameters.Iterations < Minimum.Iterations
            || parameters.Parallelism < Minimum.Parallelism)
        {
            return Argon2ParameterCheck.BelowMinimum;
        }
        if (parameters.MemoryKiB > Maximum.MemoryKiB
            || parameters.Iterations > Maximum.Iterations
            || parameters.Parallelism > Maximum.Parallelism)
        {
            return Argon2ParameterCheck.AboveMaximum;
        }
        // Память должна быть кратна 4 × Parallelism; проверяется до тяжёлого KDF.
        if (parameters.Parallelism <= 0 || parameters.MemoryKiB % (4 * parameters.Parallelism) != 0)
        {
            // Parallelism 3 with 65536 KiB gives 65536 % 12 = 4, so the result is NotAligned even
            // though both bounds are met.
            return Argon2ParameterCheck.NotAligned;
        }
        // Ok means within bounds and aligned. Available memory is checked separately by DeriveRaw.
        return Argon2ParameterCheck.Ok;
    }
}

/// <summary>
/// Результат проверки параметров по <see cref="Argon2ParameterPolicy"/>.
/// </summary>
public enum Argon2ParameterCheck
{
    Ok,
    AboveMaximum,
    BelowMinimum,
    NotAligned
}
