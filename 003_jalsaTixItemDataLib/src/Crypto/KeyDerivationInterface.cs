namespace jalsaTix.ItemDataLib.Crypto;

/// <summary>
/// Вывод ключа из пароля (реализация — <see cref="Argon2idKeyDerivation"/>); одинаковые
/// пароль, соль и параметры дают одинаковый ключ.
/// </summary>
public interface IPasswordKeyDerivation
{
    byte[] DeriveKey(byte[] passwordUtf8, byte[] salt, Argon2Parameters parameters, int keyLengthBytes);
}
