namespace jalsaTix.Views.Popups;

/// <summary>
/// Outcome of one import attempt in <see cref="PopupImportData"/>. A terminal result closes the
/// popup; a non-terminal failure (missing or wrong password, too little memory) leaves it open
/// for a retry.
/// </summary>
public sealed class ImportDataResultEventArgs : EventArgs
{
    public bool Success { get; }
    public bool IsTerminal { get; }
    public string Format { get; }
    public int AddedCount { get; }
    public int SkippedCount { get; }
    public string? ErrorMessage { get; }

    private ImportDataResultEventArgs(bool success, bool isTerminal, string format,
        int addedCount, int skippedCount, string? errorMessage)
    {
        Success = success;
        IsTerminal = isTerminal;
        Format = format;
        AddedCount = addedCount;
        SkippedCount = skippedCount;
        ErrorMessage = errorMessage;
    }

    /// <summary>A finished import: always terminal.</summary>
    public static ImportDataResultEventArgs Succeeded(string format, int addedCount, int skippedCount)
        => new(true, true, format, addedCount, skippedCount, null);

    /// <summary>A failed import with the text to show.</summary>
    public static ImportDataResultEventArgs Failure(string format, string errorMessage, bool isTerminal)
        => new(false, isTerminal, format, 0, 0, errorMessage);
}
