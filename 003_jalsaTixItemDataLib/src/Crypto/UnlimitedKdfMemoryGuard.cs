namespace jalsaTix.ItemDataLib.Crypto;

/// <summary>
/// Всегда проходит проверку наличия памяти. Используется по умолчанию, в том числе
/// разделяемым <c>Argon2idKeyDerivation.Shared</c>.
/// </summary>
public sealed class UnlimitedKdfMemoryGuard : IKdfMemoryGuard
{
    public static UnlimitedKdfMemoryGuard Instance { get; } = new();
    private UnlimitedKdfMemoryGuard() { }

    /// <summary>
    /// Never refuses, so without another guard only a real OutOfMemoryException stops an oversized
    /// derivation.
    /// </summary>
    public bool HasHeadroomFor(long requiredBytes) => true;
}
