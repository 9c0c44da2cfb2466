namespace jalsaTix.ItemDataLib.Crypto;

/// <summary>
/// Параметры Argon2id. Значения задаются вызывающим кодом по границам <c>Argon2ParameterPolicy.Vault/Export</c>.
/// </summary>
public readonly record struct Argon2Parameters(int MemoryKiB, int Iterations, int Parallelism);
