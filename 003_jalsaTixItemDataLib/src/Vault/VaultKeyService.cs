/*
 * Manages a file-based vault whose random 32-byte data key (DEK) is wrapped with AES-GCM under a
 * key derived from the master password. That wrapped key is stored in a header file, and the DEK
 * can optionally be wrapped again in JSON side files for PIN unlock and device unlock. Creating
 * the vault or unlocking it by password runs the configured KDF and binds the header fields as
 * associated data; on success the DEK is placed in the shared UnlockContext. SetPin and
 * EnableDeviceUnlock read the DEK back from that context, so they only work after a creation or
 * password unlock in the same session. Failed PIN attempts are counted in the PIN file, and the
 * fifth failure writes a lockout mark that blocks both PIN and device unlock. Buffers holding
 * passwords, keys or the DEK are wiped in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Crypto;

// V019B: создание/разблокировка vault, PIN/устройство

namespace jalsaTix.ItemDataLib.Vault;

/// <summary>
/// All persistent state lives in files under the vault directory, plus the DEK held in the unlock
/// context; an instance keeps only configuration, so separate instances over one directory see the
/// same files.
/// </summary>
public sealed class VaultKeyService
{
    /// <summary>
    /// The lockout triggers when the stored failure count reaches this value; ComputeAttemptsLeft
    /// counts down from it.
    /// </summary>
    public const int MaxPinAttempts = 5;

    /// <summary>
    /// The PIN wrap, device wrap and lockout mark sit as fixed-name files next to the header in the
    /// vault directory.
    /// </summary>
    private const string PinWrapFileName = "jalsatix.vault.pin";
    private const string DeviceWrapFileName = "jalsatix.vault.device";
    private const string PinLockoutFileName = "jalsatix.vault.pin.lockout";
    /// <summary>
    /// Used as the HKDF info in both the PIN creation and PIN unlock derivations; changing it
    /// changes every derived wrap key, so existing PIN files would fail their GCM tag check and
    /// count as wrong PINs.
    /// </summary>
    private const string PinHkdfInfo = "iazk-vault-pin-wrap-v1";

    private readonly string _vaultDirectory;
    private readonly IDeviceKeyStore _deviceKeyStore;
    /// <summary>
    /// Shared session holder for the DEK: the unlock paths write it, and SetPin and
    /// EnableDeviceUnlock read a copy from it.
    /// </summary>
    private readonly UnlockContext _unlockContext;
    private readonly string _headerFileName;
    /// <summary>
    /// Supplies both the Write policy used for new headers and the KeyDerivation implementation
    /// used by create, unlock and verify.
    /// </summary>
    private readonly KdfOptions _kdfOptions;

    /// <param name="vaultDirectory">Каталог профиля (рядом с <c>jalsatix4.talvetec</c>).</param>
    /// <param name="deviceKeyStore">Хранилище ключа устройства.</param>
    /// <param name="unlockContext">Контекст сессии с DEK.</param>
    /// <param name="headerFileNameOverride">
    /// DEC-15: имя файла заголовка vault (совпадает со слотом профиля из <c>profiles.iazk</c>,
    /// например <c>jalsatix4.talvetec</c>). По умолчанию — legacy-имя для unit-тестов/CLI без label.
    /// </param>
    public VaultKeyService(
        string vaultDirectory,
        IDeviceKeyStore deviceKeyStore,
        UnlockContext unlockContext,
        string? headerFileNameOverride = null,
        // T-24.26: in-process параметры KDF vault (Write/Accept + алгоритм); по умолчанию Vault.
        KdfOptions? kdfOptions = null)
    {
        _vaultDirectory = vaultDirectory ?? throw new ArgumentNullException(nameof(vaultDirectory));
        _deviceKeyStore = deviceKeyStore ?? throw new ArgumentNullException(nameof(deviceKeyStore));
        _unlockContext = unlockContext ?? throw new ArgumentNullException(nameof(unlockContext));
        // Without an override, the header file name defaults to jalsatix4.talvetec.
        _headerFileName = headerFileNameOverride ?? "jalsatix4.talvetec";
        _kdfOptions = kdfOptions ?? KdfOptions.Vault;
    }

    private string HeaderPath => Path.Combine(_vaultDirectory, _headerFileName);
    /// <summary>
    /// Unlike the header, the settings file name is not affected by the override; it is written
    /// only when a vault is created with dates.
    /// </summary>
    private string SettingsPath => Path.Combine(_vaultDirectory, "jalsatix6.talvetec");
    private string PinWrapPath => Path.Combine(_vaultDirectory, PinWrapFileName);
    private string DeviceWrapPath => Path.Combine(_vaultDirectory, DeviceWrapFileName);
    private string PinLockoutPath => Path.Combine(_vaultDirectory, PinLockoutFileName);

    /// <summary>
    /// Only the header's presence is checked here; its contents are not parsed or validated.
    /// </summary>
    public bool IsVaultInitialized() => File.Exists(HeaderPath);

    /// <summary>
    /// Создаёт vault после явного согласия на первичный мастер-пароль.
    /// </summary>
    /// <param name="masterPassword">Мастер-пароль.</param>
    /// <returns>Результат записи заголовка; успех — Created.</returns>
    public CreateVaultResult CreateVault(string masterPassword)
    {
        // The public path also records device dates in the settings file after the header is
        // written.
        return CreateVaultCore(masterPassword, writeDates: true);
    }

    /// <summary>Создать только vault-заголовок и DEK без settings/lastseen/db.</summary>
    internal CreateVaultResult CreateVaultHeaderOnly(string masterPassword)
    {
        return CreateVaultCore(masterPassword, writeDates: false);
    }

    /// <summary>Создаёт vault на thread pool.</summary>
    public Task<CreateVaultResult> CreateVaultAsync(
        string masterPassword,
        CancellationToken ct = default)
    {
        // The token only prevents the task from starting; once running, the key derivation is not
        // cancelled.
        return Task.Run(() => CreateVault(masterPassword), ct);
    }

    private CreateVaultResult CreateVaultCore(string masterPassword, bool writeDates)
    {
        // An empty password is rejected before the header check, so it yields WriteFailed even if
        // a vault already exists.
        if (string.IsNullOrEmpty(masterPassword))
            return CreateVaultResult.WriteFailed;

        // This early exit avoids running the costly KDF for a directory that already holds a
        // header.
        if (File.Exists(HeaderPath))
            return CreateVaultResult.AlreadyExists;

        // A fresh 32-byte DEK serves as an AES-256 key; the finally block wipes it whatever the
        // outcome.
        var dek = RandomNumberGenerator.GetBytes(32);
        byte[]? masterKey = null;
        byte[]? passwordBytes = null;
        try
        {
            // New vaults use the Write policy, and its parameters are stored in the header, so
            // later unlocks derive the key with these stored values rather than with the current
            // policy.
            var argon2 = _kdfOptions.Policy.Write;
            var salt = RandomNumberGenerator.GetBytes(16);
            passwordBytes = PasswordKdfInput.Encode(masterPassword);
            try
            {
                masterKey = _kdfOptions.KeyDerivation.DeriveKey(
                    passwordBytes,
                    salt,
                    argon2,
                    32);
            }
            catch (KdfInsufficientMemoryException)
            {
                // Returning inside the try still runs the finally block, which wipes the password
                // bytes and the DEK.
                return CreateVaultResult.InsufficientMemory;
            }

            // A 12-byte random nonce is the standard GCM size; each master key wraps exactly one
            // DEK here.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var header = new VaultHeader
            {
                VaultId = Guid.NewGuid().ToString("D"),
                DekId = Guid.NewGuid().ToString("D"),
                Kdf = "argon2id",
                KdfMemoryKiB = argon2.MemoryKiB,
                KdfIterations = argon2.Iterations,
                KdfParallelism = argon2.Parallelism,
                Salt = Convert.ToBase64String(salt),
                Wrap = "aes-256-gcm",
                Nonce = Convert.ToBase64String(nonce)
            };

            // The header metadata is bound as associated data, so a change to any of these five
            // fields makes the later Decrypt throw CryptographicException.
            var aad = CanonicalAad.ForVault(
                header.VaultId,
                header.DekId,
                header.Kdf,
                header.KdfParameters,
                header.Wrap);

            // GCM ciphertext has the plaintext's length, 32 bytes here, and the 16-byte tag is
            // stored separately in the header.
            var wrappedDek = new byte[dek.Length];
            var tag = new byte[16];
            using (var gcm = new AesGcm(masterKey, 16))
                gcm.Encrypt(nonce, dek, wrappedDek, tag, aad);

            header.WrappedDek = Convert.ToBase64String(wrappedDek);
            header.Tag = Convert.ToBase64String(tag);

            Directory.CreateDirectory(_vaultDirectory);

            // Checked again because the KDF step can take long and a header may have appeared
            // meanwhile.
            if (File.Exists(HeaderPath))
                return CreateVaultResult.AlreadyExists;
            VaultHeaderCodec.WriteAtomic(HeaderPath, header);
            // A new vault removes any lockout mark left in the directory, then hands the DEK to
            // the session before the finally block wipes the local buffer; the dates are written
            // with that DEK, and TryWriteDates' return value is not checked.
            ClearPinLockout();
            _unlockContext.SetDek(dek);
            // T-24.17 (TRS-24): дата первой активации DB по уже известному DEK.
            if (writeDates)
                VaultDeviceMetadataStore.TryWriteDates(SettingsPath, dek, VaultDeviceDates.CreateNow());
            return CreateVaultResult.Created;
        }
        catch (Exception)
        {
            // Any other failure, including an exception thrown by the header write, is reported as
            // WriteFailed.
            return CreateVaultResult.WriteFailed;
        }
        finally
        {
            if (passwordBytes != null)
                CryptographicOperations.ZeroMemory(passwordBytes);
            if (masterKey != null)
                CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    /// <summary>Разблокирует vault по мастер-паролю и загружает DEK.</summary>
    /// <param name="masterPassword">Мастер-пароль.</param>
    /// <returns>Результат разблокировки.</returns>
    public PasswordUnlockResult UnlockWithPassword(string masterPassword)
    {
        // An empty password returns at once, without reading the header or running the KDF.
        if (string.IsNullOrEmpty(masterPassword))
            return PasswordUnlockResult.WrongPasswordOrModified;

        // The codec receives the KDF policy along with the path; a missing, unreadable or rejected
        // header gives HeaderInvalid.
        if (!VaultHeaderCodec.TryReadFile(HeaderPath, out var header, out _, _kdfOptions.Policy) || header == null)
            return PasswordUnlockResult.HeaderInvalid;

        byte[]? masterKey = null;
        byte[]? dek = null;
        byte[]? passwordBytes = null;
        try
        {
            // Malformed base64 throws FormatException, which falls to the general catch and gives
            // Failed rather than WrongPasswordOrModified.
            var salt = Convert.FromBase64String(header.Salt);
            var nonce = Convert.FromBase64String(header.Nonce);
            var wrappedDek = Convert.FromBase64String(header.WrappedDek);
            var tag = Convert.FromBase64String(header.Tag);

            passwordBytes = PasswordKdfInput.Encode(masterPassword);
            try
            {
                // The key is derived with the parameters stored in the header, so it matches the
                // values the vault was created with.
                masterKey = _kdfOptions.KeyDerivation.DeriveKey(
                    passwordBytes,
                    salt,
                    header.KdfParameters,
                    32);
            }
            catch (KdfInsufficientMemoryException)
            {
                return PasswordUnlockResult.InsufficientMemory;
            }

            var aad = CanonicalAad.ForVault(
                header.VaultId,
                header.DekId,
                header.Kdf,
                header.KdfParameters,
                header.Wrap);

            dek = new byte[wrappedDek.Length];
            // The tag size comes from the header; a size AesGcm does not support throws
            // ArgumentException and ends in Failed.
            using var gcm = new AesGcm(masterKey, tag.Length);
            // A wrong key and a modified ciphertext, tag or associated data both throw
            // CryptographicException, so the code cannot tell them apart and returns a single
            // result.
            gcm.Decrypt(nonce, wrappedDek, tag, dek, aad);
            _unlockContext.SetDek(dek);
            // A successful password unlock also lifts the PIN lockout.
            ClearPinLockout();
            return PasswordUnlockResult.Success;
        }
        catch (CryptographicException)
        {
            return PasswordUnlockResult.WrongPasswordOrModified;
        }
        catch (Exception)
        {
            return PasswordUnlockResult.Failed;
        }
        finally
        {
            if (passwordBytes != null)
                CryptographicOperations.ZeroMemory(passwordBytes);
            if (masterKey != null)
                CryptographicOperations.ZeroMemory(masterKey);
            // The local DEK is wiped even on success, after SetDek has received it.
            if (dek != null)
                CryptographicOperations.ZeroMemory(dek);
        }
    }

    public Task<PasswordUnlockResult> UnlockWithPasswordAsync(
        string masterPassword,
        CancellationToken ct = default)
    {
        return Task.Run(() => UnlockWithPassword(masterPassword), ct);
    }

    /// <summary>Проверяет мастер-пароль без загрузки DEK в сессию (DEC-14 смена пароля).</summary>
    public bool VerifyMasterPassword(string candidate)
    {
        // This mirrors UnlockWithPassword but never touches the session; every failure, including
        // a bad header or insufficient memory, collapses to false.
        if (string.IsNullOrEmpty(candidate))
            return false;

        if (!VaultHeaderCodec.TryReadFile(HeaderPath, out var header, out _, _kdfOptions.Policy) || header == null)
            return false;

        byte[]? masterKey = null;
        byte[]? dek = null;
        byte[]? passwordBytes = null;
        try
        {
            var salt = Convert.FromBase64String(header.Salt);
            var nonce = Convert.FromBase64String(header.Nonce);
            var wrappedDek = Convert.FromBase64String(header.WrappedDek);
            var tag = Convert.FromBase64String(header.Tag);

            passwordBytes = PasswordKdfInput.Encode(candidate);
            try
            {
                masterKey = _kdfOptions.KeyDerivation.DeriveKey(
                    passwordBytes,
                    salt,
                    header.KdfParameters,
                    32);
            }
            catch (KdfInsufficientMemoryException)
            {
                return false;
            }

            var aad = CanonicalAad.ForVault(
                header.VaultId,
                header.DekId,
                header.Kdf,
                header.KdfParameters,
                header.Wrap);

            dek = new byte[wrappedDek.Length];
            using var gcm = new AesGcm(masterKey, tag.Length);
            // The decrypted DEK is used only to confirm the tag; the finally block discards it.
            gcm.Decrypt(nonce, wrappedDek, tag, dek, aad);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (passwordBytes != null)
                CryptographicOperations.ZeroMemory(passwordBytes);
            if (masterKey != null)
                CryptographicOperations.ZeroMemory(masterKey);
            if (dek != null)
                CryptographicOperations.ZeroMemory(dek);
        }
    }

    public Task<bool> VerifyMasterPasswordAsync(
        string candidate,
        CancellationToken ct = default)
    {
        return Task.Run(() => VerifyMasterPassword(candidate), ct);
    }

    /// <summary>Включает PIN-unlock (DEK остаётся после мастер-пароля в сессии).</summary>
    /// <param name="pin">PIN из 4 цифр.</param>
    /// <returns>Успех записи wrap-файла.</returns>
    public bool SetPin(string pin)
    {
        // Only a null or empty PIN is rejected; its length and characters are not checked here.
        if (string.IsNullOrEmpty(pin))
            return false;

        // A DEK must already be in the session, for example after a password unlock; the copy is
        // wiped in the outer finally block.
        var dek = _unlockContext.GetDekCopy();
        if (dek == null)
            return false;

        try
        {
            // A new salt on each call gives a different wrap key even when the same PIN is set
            // again.
            var salt = RandomNumberGenerator.GetBytes(16);
            // The PIN and the salt pass through the device store's HMAC, and the result goes
            // through HKDF-SHA256 to produce a 32-byte AES key.
            var wrapKey = DerivePinWrapKeyForCreation(pin, salt);
            try
            {
                var nonce = RandomNumberGenerator.GetBytes(12);
                var wrappedDek = new byte[dek.Length];
                var tag = new byte[16];
                using (var gcm = new AesGcm(wrapKey, tag.Length))
                    gcm.Encrypt(nonce, dek, wrappedDek, tag);

                var data = new PinWrapData
                {
                    Salt = Convert.ToBase64String(salt),
                    Nonce = Convert.ToBase64String(nonce),
                    WrappedDek = Convert.ToBase64String(wrappedDek),
                    Tag = Convert.ToBase64String(tag),
                    FailedAttempts = 0
                };

                // Any existing PIN file is overwritten, which resets its failure count to zero.
                WriteJsonAtomic(PinWrapPath, data);
                // Успешная перепривязка PIN снимает защёлку.
                ClearPinLockout();
                return true;
            }
            finally
            {
                Array.Clear(wrapKey, 0, wrapKey.Length);
            }
        }
        catch (Exception)
        {
            // A failure in the device HMAC, the encryption or the file write returns false and
            // leaves any existing PIN file unchanged.
            return false;
        }
        finally
        {
            Array.Clear(dek, 0, dek.Length);
        }
    }

    /// <summary>Разблокирует vault PIN-кодом (нужен device key).</summary>
    /// <param name="pin">PIN из 4 цифр.</param>
    /// <returns>Результат разблокировки.</returns>
    public PinUnlockResult UnlockWithPin(string pin)
    {
        // An empty PIN returns WrongPin without consuming an attempt.
        if (string.IsNullOrEmpty(pin))
            return PinUnlockResult.WrongPin;

        // This check runs first, so after a normal lockout (the wrap already deleted) the result
        // is NotConfigured; PinLockedOut is only returned while a wrap file still exists.
        if (!TryReadJson<PinWrapData>(PinWrapPath, out var data) || data == null)
            return PinUnlockResult.NotConfigured;

        // A PIN file still present after a lockout (its delete failed, or a copy was restored)
        // stays locked until a master-password unlock.
        if (IsPinLockedOut())
            return PinUnlockResult.PinLockedOut;

        byte[] salt;
        byte[] nonce;
        byte[] wrappedDek;
        byte[] tag;
        try
        {
            salt = Convert.FromBase64String(data.Salt);
            nonce = Convert.FromBase64String(data.Nonce);
            wrappedDek = Convert.FromBase64String(data.WrappedDek);
            tag = Convert.FromBase64String(data.Tag);
        }
        catch (FormatException)
        {
            // Порченый/обрывочный файл — расходуем попытку (на 5-й — защёлка).
            return RegisterFailedPinAttempt(data);
        }

        // Without the device HMAC this code has no other way to derive the wrap key, so the PIN
        // file is deleted and no attempt is counted.
        if (!TryDerivePinWrapKeyForUnlock(pin, salt, out var wrapKey) || wrapKey == null)
        {
            DeleteFileIfExists(PinWrapPath);
            return PinUnlockResult.DeviceKeyUnavailable;
        }

        byte[]? dek = null;
        try
        {
            dek = new byte[wrappedDek.Length];
            using (var gcm = new AesGcm(wrapKey, tag.Length))
                gcm.Decrypt(nonce, wrappedDek, tag, dek);

            _unlockContext.SetDek(dek);
            // The counter is rewritten only when it is non-zero, which avoids a file write on
            // every successful unlock.
            if (data.FailedAttempts != 0)
            {
                data.FailedAttempts = 0;
                WriteJsonAtomic(PinWrapPath, data);
            }

            return PinUnlockResult.Success;
        }
        catch (CryptographicException)
        {
            // Неверный PIN = расход попытки. На 5-й — защёлка.
            return RegisterFailedPinAttempt(data);
        }
        catch (Exception)
        {
            // Other exceptions, such as a failed reset write, return WrongPin without counting an
            // attempt.
            return PinUnlockResult.WrongPin;
        }
        finally
        {
            // wrapKey is non-null here, because the check above returned early otherwise.
            Array.Clear(wrapKey, 0, wrapKey.Length);
            if (dek != null)
                Array.Clear(dek, 0, dek.Length);
        }
    }

    /// <summary>
    /// Учесть неверную PIN-попытку. На 5-й — защёлка и удаление PIN-wrap;
    /// защёлка снимается через <see cref="ClearPinLockout"/>.
    /// </summary>
    private PinUnlockResult RegisterFailedPinAttempt(PinWrapData data)
    {
        // For example, a stored count of 3 becomes 4, which is below 5, so it is saved and
        // WrongPin is returned; a count of 4 becomes 5 and triggers the lockout.
        data.FailedAttempts++;
        if (data.FailedAttempts >= MaxPinAttempts)
        {
            // The mark is written before the delete, so a wrap file that survives a failed delete
            // is still refused by IsPinLockedOut.
            WritePinLockoutMark();
            DeleteFileIfExists(PinWrapPath);
            return PinUnlockResult.PinLockedOut;
        }

        // An exception from this write is not caught here or by UnlockWithPin's sibling catch
        // clauses, so it reaches UnlockWithPin's caller.
        WriteJsonAtomic(PinWrapPath, data);
        return PinUnlockResult.WrongPin;
    }

    /// <summary>Неверные PIN-попытки подряд, учтённые в метаданных (0, если PIN не задан).</summary>
    public int GetPinFailedAttempts()
    {
        // An unreadable file also reports 0, the same as a missing one.
        if (!TryReadJson<PinWrapData>(PinWrapPath, out var data) || data == null)
            return 0;

        return data.FailedAttempts;
    }

    /// <summary>Осталось попыток PIN-unlock из максимума <see cref="MaxPinAttempts"/>.</summary>
    public static int ComputeAttemptsLeft(int failedAttempts)
    {
        // For example, 2 failures leave 3 attempts; a count above 5 is clamped to 0.
        return Math.Max(0, MaxPinAttempts - failedAttempts);
    }

    /// <summary>Включает device-unlock после успешного мастер-пароля.</summary>
    /// <param name="fingerprintEnabled">
    /// Явный флаг отпечатка. <c>null</c> — сохранить текущий.
    /// </param>
    /// <returns>Успех записи.</returns>
    public bool EnableDeviceUnlock(bool? fingerprintEnabled = null)
    {
        // Needs a DEK in the session; the copy is wiped in the finally block.
        var dek = _unlockContext.GetDekCopy();
        if (dek == null)
            return false;

        try
        {
            // A null flag keeps the value from the current device file, or false if there is no
            // file.
            var fingerprint = fingerprintEnabled ?? IsFingerprintEnabled();
            var wrapped = _deviceKeyStore.WrapDeviceKey(dek);
            var data = new DeviceWrapData
            {
                WrappedDek = Convert.ToBase64String(wrapped),
                FingerprintEnabled = fingerprint
            };

            // Overwrites any existing device wrap file.
            WriteJsonAtomic(DeviceWrapPath, data);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            Array.Clear(dek, 0, dek.Length);
        }
    }

    public bool IsFingerprintEnabled()
    {
        // A missing or unparsable device file means false.
        if (!TryReadJson<DeviceWrapData>(DeviceWrapPath, out var data) || data == null)
            return false;

        return data.FingerprintEnabled;
    }

    /// <summary>
    /// Only the file's presence is checked, so a corrupt PIN file still counts as configured.
    /// </summary>
    public bool IsPinConfigured() => File.Exists(PinWrapPath);

    /// <summary>
    /// Защёлка исчерпанных PIN-попыток — переживает рестарт приложения.
    /// Снимается успешным мастер-unlock и <see cref="SetPin"/>.
    /// </summary>
    public bool IsPinLockedOut() => File.Exists(PinLockoutPath);

    /// <summary>Снять защёлку исчерпанных PIN-попыток.</summary>
    public void ClearPinLockout() => DeleteFileIfExists(PinLockoutPath);

    /// <summary>
    /// Creates the directory because WriteJsonAtomic does not; the timestamp is stored, but this
    /// class only tests whether the file exists.
    /// </summary>
    private void WritePinLockoutMark()
    {
        try
        {
            Directory.CreateDirectory(_vaultDirectory);
            WriteJsonAtomic(PinLockoutPath,
                new PinLockoutData { LockedOutUtc = DateTime.UtcNow });
        }
        catch (Exception)
        {
            // Метка защёлки best-effort.
        }
    }

    /// <summary>
    /// Only the file's presence is checked, not whether it can be unwrapped.
    /// </summary>
    public bool IsDeviceUnlockConfigured() => File.Exists(DeviceWrapPath);

    /// <summary>Разблокирует vault через device key.</summary>
    /// <returns>Успех unwrap и установки DEK.</returns>
    public bool UnlockWithDevice()
    {
        // Device unlock is refused while the PIN lockout mark exists, so after the fifth PIN
        // failure only a password unlock, SetPin or RemoveAllWraps reopens it.
        if (IsPinLockedOut())
            return false;

        if (!TryReadJson<DeviceWrapData>(DeviceWrapPath, out var data) || data == null)
            return false;

        byte[] wrapped;
        try
        {
            // Malformed base64 returns false and keeps the file, unlike an unwrap failure.
            wrapped = Convert.FromBase64String(data.WrappedDek);
        }
        catch (FormatException)
        {
            return false;
        }

        byte[]? dek;
        try
        {
            dek = _deviceKeyStore.UnwrapDeviceKey(wrapped);
        }
        catch (Exception)
        {
            // Stale/corrupt device metadata must never block password fallback.
            dek = null;
        }

        // An unwrap that fails or returns null deletes the device file, so later launches skip it
        // and password unlock remains available.
        if (dek == null)
        {
            DeleteFileIfExists(DeviceWrapPath);
            return false;
        }

        try
        {
            // The local DEK buffer is wiped in the finally block after the session has received
            // it.
            _unlockContext.SetDek(dek);
            return true;
        }
        finally
        {
            Array.Clear(dek, 0, dek.Length);
        }
    }

    /// <summary>Удаляет PIN и device wrap-файлы.</summary>
    public void RemoveAllWraps()
    {
        // Besides both wrap files, this also removes the lockout mark.
        DeleteFileIfExists(PinWrapPath);
        DeleteFileIfExists(DeviceWrapPath);
        ClearPinLockout();
    }

    /// <summary>DEC-17: удаляет только <c>jalsatix.vault.pin</c>.</summary>
    public void RemovePinWrap() => DeleteFileIfExists(PinWrapPath);

    /// <summary>
    /// Creation uses ComputeHmac while unlock uses TryComputeHmacWithExistingKey; both apply the
    /// same salt and info, so the same PIN, salt and device key give the same 32-byte key.
    /// </summary>
    private byte[] DerivePinWrapKeyForCreation(string pin, byte[] salt)
    {
        var pinHmacInput = BuildPinHmacInput(pin, salt);
        try
        {
            var deviceHmac = _deviceKeyStore.ComputeHmac(pinHmacInput);
            try
            {
                // The same 16 salt bytes serve as the HMAC input suffix and as the HKDF salt.
                var resolvedSalt = salt;
                return HKDF.DeriveKey(
                    HashAlgorithmName.SHA256,
                    deviceHmac,
                    32,
                    resolvedSalt,
                    Encoding.UTF8.GetBytes(PinHkdfInfo));
            }
            finally
            {
                // The intermediate HMAC output is wiped once HKDF has consumed it.
                Array.Clear(deviceHmac, 0, deviceHmac.Length);
            }
        }
        finally
        {
            Array.Clear(pinHmacInput, 0, pinHmacInput.Length);
        }
    }

    private bool TryDerivePinWrapKeyForUnlock(string pin, byte[] salt, out byte[] wrapKey)
    {
        // This value is only a placeholder; callers must check the return value before using
        // wrapKey.
        wrapKey = null!;
        var pinHmacInput = BuildPinHmacInput(pin, salt);
        try
        {
            byte[]? deviceHmac;
            try
            {
                // An exception from the device store is treated the same as a missing key.
                deviceHmac = _deviceKeyStore.TryComputeHmacWithExistingKey(pinHmacInput);
            }
            catch (Exception)
            {
                deviceHmac = null;
            }

            if (deviceHmac == null)
                return false;

            try
            {
                var resolvedSalt = salt;
                wrapKey = HKDF.DeriveKey(
                    HashAlgorithmName.SHA256,
                    deviceHmac,
                    32,
                    resolvedSalt,
                    Encoding.UTF8.GetBytes(PinHkdfInfo));
                return true;
            }
            finally
            {
                Array.Clear(deviceHmac, 0, deviceHmac.Length);
            }
        }
        finally
        {
            Array.Clear(pinHmacInput, 0, pinHmacInput.Length);
        }
    }

    /// <summary>
    /// For example, the PIN "1234" gives 4 UTF-8 bytes, followed by the 16 salt bytes, for a
    /// 20-byte input.
    /// </summary>
    private static byte[] BuildPinHmacInput(string pin, byte[] salt)
    {
        var pinBytes = Encoding.UTF8.GetBytes(pin);
        var input = new byte[pinBytes.Length + salt.Length];
        Buffer.BlockCopy(pinBytes, 0, input, 0, pinBytes.Length);
        Buffer.BlockCopy(salt, 0, input, pinBytes.Length, salt.Length);
        Array.Clear(pinBytes, 0, pinBytes.Length);
        return input;
    }

    /// <summary>
    /// Serializes with default System.Text.Json settings and replaces the target file in one step;
    /// the directory must already exist, and exceptions reach the caller.
    /// </summary>
    private static void WriteJsonAtomic<T>(string path, T data)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(data);
        // FileMode.Create truncates any temp file left by an earlier failed write.
        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Полная запись на диск до атомарного replace.
            stream.Write(json, 0, json.Length);
            // Flushing to disk makes sure the data is on disk before the temp file takes the
            // target's place.
            stream.Flush(flushToDisk: true);
        }

        // File.Replace needs an existing destination and File.Move needs an absent one, hence the
        // branch; a null backup path keeps no copy of the old file.
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    /// <summary>
    /// A missing file, unreadable bytes or invalid JSON all give false with data set to null.
    /// </summary>
    private static bool TryReadJson<T>(string path, out T? data) where T : class
    {
        data = null;
        if (!File.Exists(path))
            return false;

        try
        {
            var bytes = File.ReadAllBytes(path);
            data = JsonSerializer.Deserialize<T>(bytes);
            // A literal JSON null also returns false.
            return data != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void DeleteFileIfExists(string path)
    {
        // Only IOException is swallowed; other exceptions, such as UnauthorizedAccessException,
        // reach the caller.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Stored as JSON in the PIN file; the four string fields are base64, and FailedAttempts
    /// carries the failure count across restarts.
    /// </summary>
    private sealed class PinWrapData
    {
        public string Salt { get; set; } = string.Empty;
        public string Nonce { get; set; } = string.Empty;
        public string WrappedDek { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public int FailedAttempts { get; set; }
    }

    /// <summary>
    /// The lockout file's presence is what matters; the timestamp is informational.
    /// </summary>
    private sealed class PinLockoutData
    {
        public DateTime LockedOutUtc { get; set; }
    }

    /// <summary>
    /// Stored as JSON in the device file; WrappedDek is the device store's output in base64, and
    /// FingerprintEnabled is kept alongside it.
    /// </summary>
    private sealed class DeviceWrapData
    {
        public string WrappedDek { get; set; } = string.Empty;
        public bool FingerprintEnabled { get; set; }
    }
}
