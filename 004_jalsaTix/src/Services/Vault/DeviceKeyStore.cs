using System.Security.Cryptography;
using jalsaTix.ItemDataLib.Vault;

namespace jalsaTix.Services.Vault;

/// <summary>
/// Ключ устройства для PIN- и device-unlock. Windows-сборка держала бы его под DPAPI; здесь
/// 64 случайных байта (ключ AES-GCM для wrap и ключ HMAC-SHA256 для PIN) лежат в файле
/// <c>jalsatix.vault.devicekey</c> в каталоге хранилища.
/// </summary>
public sealed class DeviceKeyStore : IDeviceKeyStore
{
    private const string KeyFileName = "jalsatix.vault.devicekey";
    private const int KeyLength = 32;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    private readonly object _lock = new();

    private static string KeyPath => FileDataStore.GetDatabasePath(KeyFileName);

    /// <summary>Layout: nonce (12) | tag (16) | ciphertext.</summary>
    public byte[] WrapDeviceKey(byte[] plaintext)
    {
        var key = LoadOrCreateKey();
        try
        {
            var wrapped = new byte[NonceLength + TagLength + plaintext.Length];
            var nonce = wrapped.AsSpan(0, NonceLength);
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(key.AsSpan(0, KeyLength), TagLength);
            gcm.Encrypt(nonce, plaintext, wrapped.AsSpan(NonceLength + TagLength), wrapped.AsSpan(NonceLength, TagLength));
            return wrapped;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Null when the key is gone or the data was wrapped under another key; the caller then drops
    /// the device wrap.
    /// </summary>
    public byte[] UnwrapDeviceKey(byte[] wrapped)
    {
        if (wrapped == null || wrapped.Length < NonceLength + TagLength)
            return null;

        var key = LoadExistingKey();
        if (key == null)
            return null;

        try
        {
            var plaintext = new byte[wrapped.Length - NonceLength - TagLength];
            using var gcm = new AesGcm(key.AsSpan(0, KeyLength), TagLength);
            gcm.Decrypt(wrapped.AsSpan(0, NonceLength), wrapped.AsSpan(NonceLength + TagLength),
                wrapped.AsSpan(NonceLength, TagLength), plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Creates the device key when there is none yet (PIN setup).</summary>
    public byte[] ComputeHmac(byte[] data) => Hmac(LoadOrCreateKey(), data);

    public byte[] TryComputeHmacWithExistingKey(byte[] data)
    {
        var key = LoadExistingKey();
        return key == null ? null : Hmac(key, data);
    }

    public void DeleteAllKeys()
    {
        lock (_lock)
        {
            if (File.Exists(KeyPath))
                File.Delete(KeyPath);
        }
    }

    private static byte[] Hmac(byte[] key, byte[] data)
    {
        try
        {
            return HMACSHA256.HashData(key.AsSpan(KeyLength, KeyLength), data);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private byte[] LoadExistingKey()
    {
        lock (_lock)
        {
            if (!File.Exists(KeyPath))
                return null;

            var key = File.ReadAllBytes(KeyPath);
            // A truncated file cannot be a key; it reads as missing.
            return key.Length == 2 * KeyLength ? key : null;
        }
    }

    private byte[] LoadOrCreateKey()
    {
        lock (_lock)
        {
            var key = LoadExistingKey();
            if (key != null)
                return key;

            key = RandomNumberGenerator.GetBytes(2 * KeyLength);
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            // Written beside the target and moved over it, so a crash never leaves half a key.
            var tmp = KeyPath + ".tmp";
            File.WriteAllBytes(tmp, key);
            File.Move(tmp, KeyPath, overwrite: true);
            return key;
        }
    }
}
