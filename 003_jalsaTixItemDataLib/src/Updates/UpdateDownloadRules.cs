namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Pure rules for resuming an installer download: which request to make for a partial file, and
/// what to do with the server's answer.
/// </summary>
public static class DownloadResumePlanner
{
    /// <summary>
    /// A range is asked for only when part of the file is present and its ETag is known; a
    /// partial file without ETag, or one longer than the package, is discarded.
    /// </summary>
    public static ResumePlan PlanRequest(long existingLength, long expectedSize, string? eTag)
    {
        if (existingLength <= 0)
            return ResumePlan.StartFresh;
        if (existingLength == expectedSize)
            return ResumePlan.AlreadyComplete;
        if (existingLength > expectedSize || string.IsNullOrEmpty(eTag))
            return ResumePlan.DiscardPartial;
        return ResumePlan.RequestRange;
    }

    /// <summary>
    /// 206 continues the file only when it starts at the requested offset and names the package
    /// size; 200 writes the whole body from byte 0; 412 and 416 mean the saved ETag or range is no
    /// longer accepted, so the download starts once more from scratch.
    /// </summary>
    public static ResponsePlan InterpretResponse(
        int statusCode,
        long requestedOffset,
        long? contentRangeStart,
        long? contentRangeTotal,
        long? contentLength,
        long expectedSize)
    {
        switch (statusCode)
        {
            case 206:
                if (requestedOffset <= 0 || contentRangeStart != requestedOffset)
                    return ResponsePlan.RetryFresh;
                if (contentRangeTotal is { } total && total != expectedSize)
                    return ResponsePlan.SizeMismatch;
                if (contentLength is { } partLength && partLength != expectedSize - requestedOffset)
                    return ResponsePlan.SizeMismatch;
                return ResponsePlan.AppendFromOffset;
            case 200:
                if (contentLength is { } length && length != expectedSize)
                    return ResponsePlan.SizeMismatch;
                // A range was asked for but the server sent the whole file (the ETag changed).
                return requestedOffset > 0 ? ResponsePlan.RewriteFromZero : ResponsePlan.Write;
            case 412:
            case 416:
                return ResponsePlan.RetryFresh;
            default:
                return ResponsePlan.Fail;
        }
    }
}

/// <summary>Free space an update needs on the drive of the updates folder.</summary>
public static class UpdateDiskSpaceRule
{
    /// <summary>Kept free beyond the package for Windows Installer's own files: 100 MiB.</summary>
    public const long ReserveBytes = 100L * 1024 * 1024;

    /// <summary>
    /// The package is stored once by the download and once more by Windows Installer's cache, plus
    /// the reserve.
    /// </summary>
    public static long RequiredFreeBytes(long installerSize)
        => Math.Max(0, installerSize) * 2 + ReserveBytes;

    public static bool HasEnoughSpace(long availableFreeBytes, long installerSize)
        => availableFreeBytes >= RequiredFreeBytes(installerSize);
}

/// <summary>What must happen before "install now" may close the app.</summary>
public static class InstallNowGate
{
    /// <summary>
    /// An active payment or unsaved input is confirmed once by the user; a running write is always
    /// waited out, confirmed or not.
    /// </summary>
    public static InstallNowDecision Decide(bool isWriteInProgress, bool hasUnsavedInput, bool isPaymentActive, bool isConfirmed)
    {
        if (!isConfirmed && isPaymentActive)
            return InstallNowDecision.AskConfirmationPayment;
        if (!isConfirmed && hasUnsavedInput)
            return InstallNowDecision.AskConfirmationUnsaved;
        return isWriteInProgress ? InstallNowDecision.WaitForOperation : InstallNowDecision.Proceed;
    }
}

/// <summary>How this copy of the app is installed.</summary>
public static class InstallKindRule
{
    /// <summary>
    /// Only a release build, not packaged, with a readable version and running from the folder the
    /// installer registered, is an MSI install that can update itself. A debug build or one
    /// without a valid version is a development build; anything else is not installed.
    /// </summary>
    public static InstallKind Decide(bool isDebugBuild, bool isPackaged, bool isVersionValid, bool isInRegisteredFolder)
    {
        if (isDebugBuild || !isVersionValid)
            return InstallKind.DevelopmentBuild;
        return !isPackaged && isInRegisteredFolder ? InstallKind.Msi : InstallKind.NotInstalled;
    }
}
