// Stands in for Plugin.Fingerprint.CrossFingerprint of the Plugin.Fingerprint package, which no
// registry here serves. This machine has no fingerprint reader: every request answers that
// biometrics are not available, so the caller stays with its PIN or password.
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint;

public static class CrossFingerprint
{
    public static IFingerprint Current { get; set; } = new NoFingerprintReader();

    private sealed class NoFingerprintReader : IFingerprint
    {
        public Task<FingerprintAuthenticationResult> AuthenticateAsync(
            AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new FingerprintAuthenticationResult(
                FingerprintAuthenticationResultStatus.NotAvailable, "No fingerprint reader on this device."));
        }
    }
}
