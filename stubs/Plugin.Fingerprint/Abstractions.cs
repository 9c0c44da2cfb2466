// Stands in for the Plugin.Fingerprint.Abstractions types of the Plugin.Fingerprint package, which no
// registry here serves.
namespace Plugin.Fingerprint.Abstractions;

/// <summary>
/// In this stub, IFingerprint offers only AuthenticateAsync, while the plugin's interface also has
/// availability checks such as IsAvailableAsync. Its status enum and request options are also
/// smaller here.
/// </summary>
public interface IFingerprint
{
    Task<FingerprintAuthenticationResult> AuthenticateAsync(
        AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
}

/// <summary>What the system prompt shows.</summary>
public class AuthenticationRequestConfiguration
{
    public AuthenticationRequestConfiguration(string title, string reason)
    {
        Title = title;
        Reason = reason;
    }

    public string Title { get; }
    public string Reason { get; }
}

public enum FingerprintAuthenticationResultStatus
{
    Succeeded,
    Failed,
    Canceled,
    NotAvailable
}

public class FingerprintAuthenticationResult
{
    public FingerprintAuthenticationResult(FingerprintAuthenticationResultStatus status, string? errorMessage = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
    }

    public FingerprintAuthenticationResultStatus Status { get; }
    public string? ErrorMessage { get; }
    public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
}
