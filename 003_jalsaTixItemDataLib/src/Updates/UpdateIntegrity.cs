using System.Text.Json.Serialization;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Pure classification of the things a check, a download, and a local write can get
/// wrong. No I/O: the caller translates what happened into a
/// <see cref="TransportFailure"/> or an HRESULT before calling here.
/// </summary>
public static class UpdateFailureClassifier
{
    /// <summary>
    /// Classifies what the feed itself did: a response that arrived but cannot be used is
    /// invalid; anything else is unreachable.
    /// </summary>
    public static UpdateFailureReason MapCheckFailure(TransportFailure failure) => failure switch
    {
        TransportFailure.NotFound
            or TransportFailure.Forbidden
            or TransportFailure.InvalidContent
            or TransportFailure.TooLarge => UpdateFailureReason.CheckInvalid,
        _ => UpdateFailureReason.CheckUnreachable,
    };

    /// <summary>A failure while fetching the asset.</summary>
    public static UpdateFailureReason MapDownloadFailure(TransportFailure failure)
    {
        // The argument is kept so callers pass the failure the same way as for a check, even
        // though it changes nothing here.
        _ = failure; // Every transport failure during the fetch is the same user problem.
        return UpdateFailureReason.Interrupted;
    }

    /// <summary>
    /// Maps the HRESULT of a failed local write: a full disk asks for space, anything else
    /// is treated as an interruption.
    /// </summary>
    public static UpdateFailureReason MapLocalFileFailure(int hresult)
    {
        // Win32 codes wrapped as HRESULTs: facility 7 with error 112 and error 39. Any other
        // value, including a different facility carrying the same error code, counts as an
        // interruption.
        const int ERROR_DISK_FULL = unchecked((int)0x80070070);
        const int ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027);
        return hresult is ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL
            ? UpdateFailureReason.NotEnoughSpace
            : UpdateFailureReason.Interrupted;
    }
}

/// <summary>
/// What was read from an installer package.
/// </summary>
/// <param name="ProductVersion">The package's own ProductVersion property, unparsed.</param>
/// <param name="UpgradeCode">The package's UpgradeCode property. The identity that matters.</param>
/// <param name="Template">
/// The Summary stream property 7, read verbatim even when it names neither platform.
/// </param>
/// <param name="IsUpdateTestMode">
/// Whether the package reports the <c>JalsaTixUpdateTestMode</c> flag. Such a package is
/// refused unless test mode is allowed.
/// </param>
public sealed record MsiPackageInfo(
    string? ProductVersion,
    string? UpgradeCode,
    string? Template,
    bool IsUpdateTestMode);

/// <summary>
/// The identity a downloaded installer must present before it may run. Size and hash come
/// from the feed; the rest from the feed and this build, and every one must hold.
/// </summary>
public sealed record ExpectedInstaller(
    string UpgradeCode,
    AppVersion DeclaredVersion,
    AppVersion CurrentVersion,
    PackageArchitecture Architecture,
    bool AllowTestMode,
    long Size,
    string Sha256);

/// <summary>
/// The gate between a downloaded installer and running it: integrity, then identity.
/// </summary>
public static class UpdateInstallerVerifier
{
    /// <summary>
    /// Integrity only: the size, then the SHA-256 hash, each against the feed's value;
    /// the hash is compared case-insensitively.
    /// </summary>
    public static InstallerVerdict VerifyIntegrity(
        long actualSize, string actualSha256Hex, ExpectedInstaller expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        // Size is compared first because it costs nothing, and a wrong size already rules out a
        // matching hash.
        if (actualSize != expected.Size)
        {
            return InstallerVerdict.SizeMismatch;
        }
        // Only case is ignored. Surrounding whitespace or a prefix on either side still counts as
        // a mismatch.
        if (!string.Equals(actualSha256Hex, expected.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return InstallerVerdict.HashMismatch;
        }
        return InstallerVerdict.Ok;
    }

    /// <summary>The identity verdict alone; integrity is the caller's separate decision.</summary>
    public static InstallerVerdict VerifyIdentity(MsiPackageInfo info, ExpectedInstaller expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        // All three are required up front, so each later check can assume its input is present.
        if (info is null || string.IsNullOrWhiteSpace(info.ProductVersion)
            || string.IsNullOrWhiteSpace(info.UpgradeCode) || string.IsNullOrWhiteSpace(info.Template))
        {
            return InstallerVerdict.Unreadable;
        }

        // Braces and surrounding whitespace are dropped from both sides, so "{ABC}" matches "abc".
        // Hyphens are still compared as written.
        var code = NormalizeGuid(info.UpgradeCode);
        if (!string.Equals(code, NormalizeGuid(expected.UpgradeCode), StringComparison.OrdinalIgnoreCase))
        {
            return InstallerVerdict.UpgradeCodeMismatch;
        }

        // The package must state exactly the version the feed declared. Only once that holds does
        // comparing against the current version mean anything.
        if (!AppVersion.TryParse(info.ProductVersion, out var packaged)
            || packaged != expected.DeclaredVersion)
        {
            return InstallerVerdict.VersionMismatch;
        }
        // Equal counts as not newer, so reinstalling the running version is refused.
        if (packaged <= expected.CurrentVersion)
        {
            return InstallerVerdict.NotNewer;
        }

        // An unrecognised platform gives null, which never equals an expected architecture, so it
        // always fails here.
        if (ParseTemplatePlatform(info.Template) != expected.Architecture)
        {
            return InstallerVerdict.ArchitectureMismatch;
        }
        // A test-mode package is refused unless it is allowed; a normal package passes whichever
        // way the flag is set.
        if (info.IsUpdateTestMode && !expected.AllowTestMode)
        {
            return InstallerVerdict.TestModeMismatch;
        }
        return InstallerVerdict.Ok;
    }

    /// <summary>
    /// True for any failing verdict about the package's identity rather than its bytes:
    /// everything except <see cref="InstallerVerdict.Ok"/>, a size mismatch and a hash
    /// mismatch.
    /// </summary>
    public static bool IsAuthenticityFailure(InstallerVerdict verdict) => verdict
        is not InstallerVerdict.Ok
        and not InstallerVerdict.SizeMismatch
        and not InstallerVerdict.HashMismatch;

    /// <summary>
    /// The platform named before the first <c>;</c> of the <c>Template</c> summary
    /// property, or <see langword="null"/> when it is neither x64 nor arm64.
    /// </summary>
    public static PackageArchitecture? ParseTemplatePlatform(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return null;
        }
        var semi = template.IndexOf(';');
        // Only the part before the first ';' is read. In "x64;1033" the platform is "x64", and the
        // language list after it is ignored.
        var platform = (semi < 0 ? template : template[..semi]).Trim();
        return platform switch
        {
            _ when string.Equals(platform, "x64", StringComparison.OrdinalIgnoreCase)
                => PackageArchitecture.X64,
            _ when string.Equals(platform, "arm64", StringComparison.OrdinalIgnoreCase)
                => PackageArchitecture.Arm64,
            _ => null,
        };
    }

    /// <summary>
    /// Only the outer whitespace and braces are trimmed, so a brace with a space inside it stays.
    /// </summary>
    private static string NormalizeGuid(string value) =>
        value.Trim().Trim('{', '}');
}
