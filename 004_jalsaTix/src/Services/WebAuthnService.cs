using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using jalsaTix.Models;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.Services;

/// <summary>
/// Service for creating and using WebAuthn passkeys.
/// </summary>
public class WebAuthnService
{
    /// <summary>
    /// Passkeys are stored as ordinary vault items tagged with this category value, which is
    /// matched against CategoryGUID, so changing it hides every passkey already saved.
    /// </summary>
    private readonly UniDataStore _dataStore;
    private const string PasskeyCategoryName = "Passkeys";

    public WebAuthnService(UniDataStore dataStore)
    {
        ArgumentNullException.ThrowIfNull(dataStore);
        _dataStore = dataStore;
    }

    /// <summary>
    /// Create a new passkey for a site.
    /// </summary>
    public async Task<PasskeyCredential> CreatePasskeyAsync(string rpId, string userId, string userName)
    {
        // All three are required because they become the item's WebSite, Email and display text,
        // and lookups later match on the site.
        ArgumentException.ThrowIfNullOrWhiteSpace(rpId);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);

        // Generate ECDSA key pair (P-256 curve)
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Create credential with unique ID and key material
        var credential = new PasskeyCredential
        {
            CredentialId = GenerateCredentialId(),
            RelyingPartyId = rpId,
            UserId = userId,
            UserName = userName,
            PublicKey = ecdsa.ExportSubjectPublicKeyInfo(),
            PrivateKey = ecdsa.ExportECPrivateKey(),
            CreatedAt = DateTime.UtcNow,
            Counter = 0
        };

        // Store via UniDataStore
        await SavePasskeyToStoreAsync(credential);

        // Track passkey creation analytics
        AnalyticsService.TrackPasskeyCreated(rpId);

        // The caller receives the private key in memory as well as the stored copy.
        return credential;
    }

    /// <summary>
    /// Get an assertion (signature) for a site's passkey (login).
    /// </summary>
    public async Task<PasskeyAssertion> GetAssertionAsync(string rpId, byte[] challenge, string? credentialId = null)
    {
        // A missing credentialId selects the first stored passkey for the site, so with several
        // accounts on one site the choice depends on store order.
        ArgumentException.ThrowIfNullOrWhiteSpace(rpId);
        ArgumentNullException.ThrowIfNull(challenge);

        // Get the passkey credential for this site
        var credential = await GetPasskeyFromStoreAsync(rpId, credentialId);
        // Both a missing item and an unreadable item reach this point, because ItemToPasskey
        // returns null on bad metadata.
        if (credential == null)
            throw new InvalidOperationException($"Passkey not found for {rpId}");

        // Create authenticator data
        var authenticatorData = CreateAuthenticatorData(rpId, credential);

        // Sign the challenge: signature = Sign(privateKey, authenticatorData || SHA256(challenge))
        var signature = SignChallenge(credential.PrivateKey, authenticatorData, challenge);

        // Increment signature counter (for detection of device clones)
        credential.Counter++;
        // The counter is incremented after the authenticator data is built, so the assertion
        // carries the old value and the next one carries the new value. Example: the first login
        // signs with 0 and stores 1.
        await UpdatePasskeyCounterAsync(credential);

        // Track passkey usage analytics
        AnalyticsService.TrackPasskeyUsed(rpId);

        // UserHandle is the UTF-8 bytes of the stored user ID, matching the value given at
        // creation.
        return new PasskeyAssertion
        {
            CredentialId = credential.CredentialId,
            AuthenticatorData = authenticatorData,
            Signature = signature,
            UserHandle = Encoding.UTF8.GetBytes(credential.UserId)
        };
    }

    /// <summary>
    /// Get all passkeys for a specific site.
    /// </summary>
    public async Task<IEnumerable<PasskeyCredential>> GetPasskeysForSiteAsync(string rpId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rpId);

        // Every item is loaded and then filtered in memory. The site match is exact and
        // case-sensitive.
        var items = (await _dataStore.GetItemsAsync())
            .Where(i => i.CategoryGUID == PasskeyCategoryName && i.WebSite == rpId);

        var credentials = new List<PasskeyCredential>();
        foreach (var item in items)
        {
            var credential = ItemToPasskey(item);
            // Items whose metadata cannot be parsed are skipped rather than failing the whole
            // list.
            if (credential != null)
                credentials.Add(credential);
        }

        return credentials;
    }

    /// <summary>
    /// Delete a passkey (unregister).
    /// </summary>
    public async Task<bool> DeletePasskeyAsync(string credentialId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialId);

        // Find item by custom field containing credential ID
        var items = await _dataStore.GetItemsAsync();
        // This is a substring match on the metadata JSON, not a parsed field, and only the first
        // hit is deleted.
        var item = items.FirstOrDefault(i => i.Note1?.Contains(credentialId) == true);

        if (item != null)
        {
            await _dataStore.DeleteItemAsync(item);

            // Track passkey deletion analytics
            AnalyticsService.TrackPasskeyDeleted();

            return true;
        }

        return false;
    }
    private static string GenerateCredentialId()
    {
        // 32 random bytes give a 44-character Base64 ID.
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    // Creates WebAuthn authenticator data (binary format per WebAuthn spec)
    private static byte[] CreateAuthenticatorData(string rpId, PasskeyCredential credential)
    {
        // The layout is 37 bytes: a 32-byte hash, a 1-byte flag, and a 4-byte counter. No attested
        // credential data is added.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // rpIdHash (32 bytes) - SHA256 hash of RP ID
        var rpIdHash = SHA256.HashData(Encoding.UTF8.GetBytes(rpId));
        writer.Write(rpIdHash);

        // flags (1 byte) - User Present (0x01) | User Verified (0x04) = 0x05
        writer.Write((byte)0x05);

        // signCount (4 bytes, big-endian)
        var signCountBytes = BitConverter.GetBytes(credential.Counter);
        // The spec requires big-endian order. Example: counter 1 is written as 00 00 00 01.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(signCountBytes);
        writer.Write(signCountBytes);

        return stream.ToArray();
    }

    private static byte[] SignChallenge(byte[] privateKey, byte[] authenticatorData, byte[] challenge)
    {
        using var ecdsa = ECDsa.Create();
        // This expects the SEC1 ECPrivateKey form that ExportECPrivateKey writes at creation.
        ecdsa.ImportECPrivateKey(privateKey, out _);

        // WebAuthn format: Sign(authenticatorData || SHA256(challengeData))
        var challengeHash = SHA256.HashData(challenge);
        var dataToSign = authenticatorData.Concat(challengeHash).ToArray();

        // SignData hashes again with SHA-256 and returns the DER-encoded signature that WebAuthn
        // expects.
        return ecdsa.SignData(dataToSign, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    // Stores passkey in UniDataStore as special category item
    private async Task SavePasskeyToStoreAsync(PasskeyCredential credential)
    {
        var metadata = new PasskeyMetadata
        {
            CredentialId = credential.CredentialId,
            PublicKey = Convert.ToBase64String(credential.PublicKey),
            Counter = credential.Counter,
            Type = "Passkey",
            CreatedAt = credential.CreatedAt
        };

        // The private key is kept Base64-encoded in the Password field, and metadata goes in Note1
        // as JSON. ItemToPasskey relies on this exact mapping.
        var item = new ItemDataLib.Models.Item
        {
            GUID = Guid.NewGuid().ToString(),
            Text = $"Passkey: {credential.UserName}",
            CategoryGUID = PasskeyCategoryName,
            WebSite = credential.RelyingPartyId,
            Email = credential.UserId,
            Password = Convert.ToBase64String(credential.PrivateKey),
            Note1 = JsonSerializer.Serialize(metadata),
            DateModify = DateTime.Now,
            DateCreate = DateTime.Now
        };

        await _dataStore.AddItemAsync(item, false);
    }

    // Retrieves passkey from UniDataStore by rpId and optional credentialId
    private async Task<PasskeyCredential?> GetPasskeyFromStoreAsync(string rpId, string? credentialId)
    {
        // When credentialId is given, it must appear somewhere in the Note1 text, not necessarily
        // in the CredentialId field.
        var items = (await _dataStore.GetItemsAsync())
            .Where(i => i.CategoryGUID == PasskeyCategoryName 
                && i.WebSite == rpId
                && (credentialId == null || i.Note1?.Contains(credentialId) == true));

        var item = items.FirstOrDefault();
        return item != null ? ItemToPasskey(item) : null;
    }

    // Conversion helper: Item to PasskeyCredential
    private static PasskeyCredential? ItemToPasskey(ItemDataLib.Models.Item item)
    {
        try
        {
            // A null Note1 becomes an empty object, which yields a null CredentialId and so
            // returns null.
            var metadata = JsonSerializer.Deserialize<PasskeyMetadata>(item.Note1 ?? "{}");
            if (metadata?.CredentialId == null)
                return null;

            return new PasskeyCredential
            {
                CredentialId = metadata.CredentialId,
                RelyingPartyId = item.WebSite ?? string.Empty,
                UserId = item.Email ?? string.Empty,
                UserName = item.Text?.Replace("Passkey: ", "") ?? string.Empty,
                PrivateKey = Convert.FromBase64String(item.Password ?? string.Empty),
                PublicKey = Convert.FromBase64String(metadata.PublicKey ?? string.Empty),
                Counter = metadata.Counter,
                CreatedAt = metadata.CreatedAt
            };
        }
        catch
        {
            // Bad JSON or bad Base64 both end here, so callers see only null.
            return null;
        }
    }

    // Updates counter in stored passkey
    private async Task UpdatePasskeyCounterAsync(PasskeyCredential credential)
    {
        var items = await _dataStore.GetItemsAsync();
        // This uses the same substring lookup as delete. If no item matches, the new counter is
        // silently not persisted.
        var item = items.FirstOrDefault(i => i.Note1?.Contains(credential.CredentialId) == true);

        if (item != null)
        {
            var metadata = JsonSerializer.Deserialize<PasskeyMetadata>(item.Note1 ?? "{}");
            if (metadata != null)
            {
                metadata.Counter = credential.Counter;
                metadata.LastUsedAt = DateTime.UtcNow;
                item.Note1 = JsonSerializer.Serialize(metadata);
                item.DateModify = DateTime.Now;
                await _dataStore.UpdateItemAsync(item, false);
            }
        }
    }
}
