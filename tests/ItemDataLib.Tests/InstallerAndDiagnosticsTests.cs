/*
 * Checks two gates with table-driven cases. UpdateInstallerVerifier judges a downloaded installer
 * against an ExpectedInstaller, and SentryPiiScrubber cleans values bound for a crash report. Each
 * fault name in the installer theory bends exactly one input away from the good case, so a single
 * verdict per row shows which check fired.
 */
using jalsaTix.ItemDataLib.Diagnostics;
using jalsaTix.ItemDataLib.Updates;
using Xunit;

namespace ItemDataLib.Tests;

public class InstallerAndDiagnosticsTests
{
    private const string Sha = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";
    private static readonly ExpectedInstaller Expected = new(
        UpdateContours.Get(UpdateContour.Prod).UpgradeCode, new AppVersion(2, 1, 0, 7), new AppVersion(2, 0, 0, 0),
        PackageArchitecture.X64, AllowTestMode: false, Size: 4096, Sha256: Sha);

    /// <summary>The gate before a downloaded MSI may run: bytes first, then the package's identity.</summary>
    [Theory]
    [InlineData("ok", InstallerVerdict.Ok)]
    [InlineData("size", InstallerVerdict.SizeMismatch)]
    [InlineData("hash", InstallerVerdict.HashMismatch)]
    [InlineData("upgrade-code", InstallerVerdict.UpgradeCodeMismatch)]
    [InlineData("version", InstallerVerdict.VersionMismatch)]
    [InlineData("not-newer", InstallerVerdict.NotNewer)]
    [InlineData("arm64-package", InstallerVerdict.ArchitectureMismatch)]
    [InlineData("test-mode", InstallerVerdict.TestModeMismatch)]
    [InlineData("unreadable", InstallerVerdict.Unreadable)]
    public void DownloadedInstaller_IsCheckedBeforeItRuns(string fault, InstallerVerdict expected)
    {
        var expectation = fault == "not-newer" ? Expected with { CurrentVersion = new AppVersion(2, 1, 0, 7) } : Expected;
        var info = new MsiPackageInfo(
            fault == "version" ? "2.1.0.8" : "2.1.0.7",
            fault == "upgrade-code" ? "{00000000-0000-0000-0000-000000000000}" : expectation.UpgradeCode.Trim('{', '}').ToLowerInvariant(),
            fault switch { "arm64-package" => "Arm64;1033", "unreadable" => " ", _ => "x64;1033" },
            IsUpdateTestMode: fault == "test-mode");

        // In the good path the hash is passed upper-cased, so the comparison is expected to ignore
        // case. The hash fault drops the first character and appends one, so the string keeps its
        // 64 characters but differs.
        var verdict = UpdateInstallerVerifier.VerifyIntegrity(fault == "size" ? 4095 : 4096, fault == "hash" ? Sha[1..] + "c" : Sha.ToUpperInvariant(), expectation);
        // Identity is checked only once the bytes have passed, so a size or hash fault stops
        // before any package field is looked at.
        if (verdict == InstallerVerdict.Ok)
            verdict = UpdateInstallerVerifier.VerifyIdentity(info, expectation);

        Assert.Equal(expected, verdict);
    }

    /// <summary>What leaves the app in a crash report: secrets by key name, and secret-shaped text anywhere.</summary>
    [Theory]
    [InlineData("MasterPassword", "hunter2", "[redacted]")]
    [InlineData("vault.dekId", "abc", "[redacted]")]
    [InlineData("screen", "ItemsPage", "ItemsPage")]
    [InlineData("message", "scan otpauth://totp/x?secret=JBSWY3DP failed", "scan [redacted] failed")]
    [InlineData("message", "key QUJDREVGR0hJSktMTU5PUFFSU1RVVldYWVo0NTY3 end", "key [redacted] end")]
    [InlineData("message", "short QUJDREVGR0hJSktMTU5PUFFSU1RVVld= ok", "short QUJDREVGR0hJSktMTU5PUFFSU1RVVld= ok")] // 31 chars
    public void CrashReportValues_AreScrubbed(string key, string value, string expected)
    {
        // Both keys and free text are scrubbed. The last two rows show a length threshold: the
        // 40-character token is redacted, while the shorter base64-looking run is kept.
        Assert.Equal(expected, SentryPiiScrubber.ScrubByKey(key, value));
    }
}
