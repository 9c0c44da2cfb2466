namespace jalsaTix.ItemDataLib.Updates;

/// <summary>When the automatic update check runs again.</summary>
public static class UpdateCheckSchedule
{
    /// <summary>At most one automatic check a day.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Due when no check has succeeded yet, when the interval has passed, or when the stored time
    /// lies in the future (the clock was set back).
    /// </summary>
    public static bool IsAutoCheckDue(DateTimeOffset? lastSuccessfulCheckUtc, DateTimeOffset nowUtc)
        => lastSuccessfulCheckUtc is not { } last
           || last > nowUtc
           || nowUtc - last >= CheckInterval;
}

/// <summary>The attempt already held in the state document, as far as a check needs it.</summary>
public sealed record PendingRelease(AppVersion Version, string Sha256, PendingPhase Phase);

/// <summary>Everything a check decides on once the release has been verified.</summary>
public sealed record UpdateCheckInput(
    AppVersion CurrentVersion,
    PackageArchitecture Architecture,
    InstallKind InstallKind,
    bool IsSimulation,
    bool IsManual,
    UpdateRelease Release,
    PendingRelease? Pending,
    string? RejectedFingerprint);

/// <summary>The outcome, with the installer to download when the outcome starts a download.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, UpdateInstallerEntry? Installer = null);

/// <summary>
/// Pure decision of a check: what to do with a verified release given this build and the attempt
/// already in progress.
/// </summary>
public static class UpdateCheckDecision
{
    public static UpdateCheckResult Decide(UpdateCheckInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var release = input.Release;
        if (release.Version <= input.CurrentVersion)
        {
            return new UpdateCheckResult(UpdateCheckOutcome.UpToDate);
        }

        // Only an MSI install updates itself (simulation acts as one); other builds only learn
        // that a newer version exists.
        if (input.InstallKind != InstallKind.Msi && !input.IsSimulation)
        {
            return new UpdateCheckResult(input.InstallKind == InstallKind.DevelopmentBuild
                ? UpdateCheckOutcome.DevBuildNotice
                : UpdateCheckOutcome.NotInstalledNotice);
        }

        var installer = release.FindInstaller(input.Architecture);
        if (installer is null)
        {
            return new UpdateCheckResult(UpdateCheckOutcome.InvalidRelease);
        }

        // A package that failed authenticity is not fetched again by an automatic check; a
        // manual check takes a fresh look.
        if (!input.IsManual
            && string.Equals(input.RejectedFingerprint, Fingerprint(release.Version, installer.Sha256), StringComparison.Ordinal))
        {
            return new UpdateCheckResult(UpdateCheckOutcome.SkipRejected);
        }

        if (input.Pending is { } pending)
        {
            return pending.Version == release.Version
                   && string.Equals(pending.Sha256, installer.Sha256, StringComparison.OrdinalIgnoreCase)
                ? new UpdateCheckResult(UpdateCheckOutcome.ContinueCurrent, installer)
                : new UpdateCheckResult(UpdateCheckOutcome.ReplaceCurrent, installer);
        }

        return new UpdateCheckResult(UpdateCheckOutcome.StartDownload, installer);
    }

    /// <summary>
    /// Version and SHA-256 (lower case) joined by '|', the form the state document stores, so a new
    /// package for the same version is not blocked.
    /// </summary>
    public static string Fingerprint(AppVersion version, string sha256)
        => version + "|" + sha256.ToLowerInvariant();
}
