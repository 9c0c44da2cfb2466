using System;

namespace jalsaTix.Models
{
    /// <summary>
    /// Passkey verification metadata — stores public key and counter for asymmetric verification
    /// </summary>
    public class PasskeyMetadata
    {
        public string? CredentialId { get; set; }
        public string? PublicKey { get; set; }
        /// <summary>
        /// Signature counter kept from the last verification.
        /// </summary>
        public uint Counter { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public string Type { get; set; } = "Passkey";
    }
    /// <summary>
    /// talveTec Passkey credential suitable for WebAuthn registration and verification.
    /// </summary>
    public class PasskeyCredential
    {
        public string CredentialId { get; set; } = "";
        public string RelyingPartyId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public byte[] PublicKey { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Private key bytes are stored on the credential object itself.
        /// </summary>
        public byte[] PrivateKey { get; set; } = Array.Empty<byte>();
        public uint Counter { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Assertion produced by talveTec when verifying a registered Passkey.
    /// </summary>
    public class PasskeyAssertion
    {
        public string CredentialId { get; set; } = "";
        public byte[] AuthenticatorData { get; set; } = Array.Empty<byte>();
        public byte[] Signature { get; set; } = Array.Empty<byte>();
        public byte[] UserHandle { get; set; } = Array.Empty<byte>();
    }
}
