/*
 * Shared test infrastructure. A module initializer installs the encrypting SQLite provider before
 * any test runs, and helpers create and remove temporary folders. An AES-GCM seal backs in-memory
 * doubles of the two host key stores. TestVault builds a v2 vault on disk around those doubles,
 * and RcloneServer starts a local WebDAV server. TestVault and RcloneServer each own a temporary
 * folder and remove it in Dispose.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;
using Xunit;

namespace ItemDataLib.Tests;

internal static class TestSetup
{
    /// <summary>
    /// As 002 MauiProgram.InitSqliteProvider: sqlite-net's static constructor sets the plain
    /// provider, then the SQLite3 Multiple Ciphers bundle replaces it, so the vault is encrypted.
    /// </summary>
    [ModuleInitializer]
    internal static void InitSqliteProvider()
    {
        // Forcing sqlite-net's static constructor to run now means it has already made its
        // provider choice when Init runs. If Init ran first, the later static constructor would
        // put the plain provider back.
        RuntimeHelpers.RunClassConstructor(typeof(SQLite.SQLiteConnection).TypeHandle);
        SQLitePCL.Batteries_V2.Init();
    }

    /// <summary>Vault KDF written at the policy's absolute minimum (public KdfOptions), to keep tests fast.</summary>
    internal static readonly KdfOptions FastKdf = new(new Argon2ParameterPolicy(
        Argon2ParameterPolicy.AbsoluteMinimum, Argon2ParameterPolicy.AbsoluteMinimum, Argon2ParameterPolicy.Vault.Maximum));

    internal static string NewDir()
    {
        // The N format gives 32 hex digits with no dashes, so each call makes a distinct folder
        // name.
        var dir = Path.Combine(Path.GetTempPath(), "idl-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static void DeleteDir(string dir)
    {
        // Only IOException is swallowed, such as a file that is still held open. Other errors,
        // such as access being denied, propagate.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>AES-GCM seal: nonce | tag | ciphertext.</summary>
    internal static byte[] Seal(byte[] key, byte[] plaintext)
    {
        // 28 bytes are the 12-byte nonce plus the 16-byte tag, so a 32-byte plaintext seals to 60
        // bytes.
        var result = new byte[28 + plaintext.Length];
        // A fresh random nonce is drawn for each seal.
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        // The ciphertext is written from offset 28 and the tag into bytes 12 to 27, with no
        // associated data.
        gcm.Encrypt(result.AsSpan(0, 12), plaintext, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    internal static byte[] Open(byte[] key, byte[] sealedBytes)
    {
        // Input shorter than 28 bytes gives a negative array length and throws before any
        // decryption.
        var plaintext = new byte[sealedBytes.Length - 28];
        using var gcm = new AesGcm(key, 16);
        // Decrypt verifies the tag and throws a CryptographicException if the key or the bytes do
        // not match.
        gcm.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), plaintext);
        return plaintext;
    }
}

/// <summary>The host's device key store (IDeviceKeyStore) as an in-memory double.</summary>
internal sealed class MemoryDeviceKeyStore : IDeviceKeyStore
{
    private byte[]? _key;
    /// <summary>
    /// The key is created lazily on the first wrap or HMAC and dropped by DeleteAllKeys. The next
    /// use after that makes a different key.
    /// </summary>
    private byte[] Key => _key ??= RandomNumberGenerator.GetBytes(32);

    public byte[] WrapDeviceKey(byte[] plaintext) => TestSetup.Seal(Key, plaintext);
    /// <summary>
    /// With no key yet, unwrap returns null instead of creating one, so data wrapped under a
    /// deleted key can no longer be recovered.
    /// </summary>
    public byte[] UnwrapDeviceKey(byte[] wrapped) => _key == null ? null! : TestSetup.Open(_key, wrapped);
    public byte[] ComputeHmac(byte[] data) => HMACSHA256.HashData(Key, data);
    /// <summary>
    /// Unlike ComputeHmac, this never creates a key; it returns null when none exists.
    /// </summary>
    public byte[] TryComputeHmacWithExistingKey(byte[] data) => _key == null ? null! : HMACSHA256.HashData(_key, data);
    public void DeleteAllKeys() => _key = null;
}

/// <summary>The host's quick-access key store (IQuickAccessKeyStore) as an in-memory double.</summary>
internal sealed class MemoryQuickAccessKeyStore : IQuickAccessKeyStore
{
    private byte[]? _key;
    public bool IsSupported => true;
    /// <summary>
    /// Wrap creates the key on demand. Unwrap throws when the key is missing, as it is after
    /// DeleteKey.
    /// </summary>
    public byte[] Wrap(byte[] plaintext) => TestSetup.Seal(_key ??= RandomNumberGenerator.GetBytes(32), plaintext);
    public byte[] Unwrap(byte[] wrapped) => TestSetup.Open(_key ?? throw new CryptographicException("no key"), wrapped);
    public void DeleteKey() => _key = null;
}

/// <summary>
/// A v2 vault in a temp folder, joined as 004's BaseViewModel joins it: one unlock context shared
/// by the key service and the store.
/// </summary>
internal sealed class TestVault : IDisposable
{
    public const string Password = "Vault-Master-Pass-42";
    /// <summary>
    /// Property initializers run before the constructor body, so the folder already exists when
    /// Store is built.
    /// </summary>
    public string Dir { get; } = TestSetup.NewDir();
    public UnlockContext Context { get; } = new();
    public MemoryDeviceKeyStore DeviceKeys { get; } = new();
    public UniDataStore Store { get; }

    public TestVault(bool create = true)
    {
        // The store and every VaultKeyService from Keys() share Context, so an unlock or a Clear
        // through one is seen by the other.
        Store = new UniDataStore(Dir) { UnlockContext = Context };
        if (create)
        {
            // With create set to false, the folder is left empty, for tests that need no vault or
            // write their own v1 files.
            Assert.Equal(CreateVaultResult.Created, Keys().CreateVault(Password));
            Assert.True(Store.ConnectDB());
        }
    }

    /// <summary>
    /// A new service is built on each call over the same folder, device keys and context, using
    /// FastKdf.
    /// </summary>
    public VaultKeyService Keys() => new(Dir, DeviceKeys, Context, null, TestSetup.FastKdf);

    public void Dispose()
    {
        // The store is closed before its folder is deleted, so its data file is not held open; a
        // failed delete is swallowed by DeleteDir.
        Store.CloseDB();
        TestSetup.DeleteDir(Dir);
    }
}

/// <summary>Debian's rclone serving WebDAV from a temp folder on a free loopback port; killed on dispose.</summary>
internal sealed class RcloneServer : IDisposable
{
    public const string User = "dav-user";
    public const string Pass = "dav-pass";
    private readonly Process _process;
    public string Root { get; } = TestSetup.NewDir();
    public Uri Address { get; }

    public RcloneServer()
    {
        int port;
        // Binding port 0 lets the operating system pick a free loopback port. The listener is
        // stopped at the end of the using block, so rclone can bind that port.
        using (var probe = new TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        var start = new ProcessStartInfo("rclone")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each value as one argument, so the temporary path needs no quoting.
        foreach (var arg in new[] { "serve", "webdav", Root, "--addr", $"127.0.0.1:{port}", "--user", User, "--pass", Pass })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Both streams are redirected and read asynchronously with empty handlers. This drains
        // rclone's output, so a full pipe cannot stall the process.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Polls the port up to 100 times, 100 ms apart (about 10 seconds), and returns on the
        // first successful connect.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(System.Net.IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        // On timeout the process is killed and the folder removed before throwing, because a
        // constructor that throws gives the caller nothing to dispose.
        Dispose();
        throw new InvalidOperationException("rclone serve webdav did not start");
    }

    /// <summary>
    /// Pass a different password to get client settings with other credentials for the same server.
    /// </summary>
    public WebDavClientParams Params(string password = Pass) =>
        new() { BaseAddress = Address, Username = User, Password = password };

    /// <summary>Stores the server in the vault's settings, as the Settings page does before a sync.</summary>
    public async Task SaveTo(UniDataStore store)
    {
        var settings = store.GetSettingsData();
        // Address.ToString() keeps the trailing slash of the Uri built in the constructor.
        settings.WebDavHostName = Address.ToString();
        settings.WebDavUserName = User;
        settings.WebDavPassword = Pass;
        Assert.Equal(1, await store.SaveSettingsDataAsync(settings));
    }

    public void Dispose()
    {
        try
        {
            // Kill can still throw if the process exits between this check and the call; that
            // InvalidOperationException is caught below.
            if (!_process.HasExited)
            {
                _process.Kill();
                // Waits at most five seconds for the process to exit.
                _process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        TestSetup.DeleteDir(Root);
    }
}
