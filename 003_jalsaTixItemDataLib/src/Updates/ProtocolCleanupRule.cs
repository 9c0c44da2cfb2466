namespace jalsaTix.ItemDataLib.Updates;

/// <summary>The URI scheme the app registers for its callbacks (jalsatix://...).</summary>
public static class ProductProtocol
{
    public const string Scheme = "jalsatix";
}

/// <summary>Which stored protocol registrations of this product are orphaned.</summary>
public static class ProtocolCleanupRule
{
    /// <summary>
    /// Only a registration whose executable no longer exists and is not the running one is
    /// removed; another copy still on disk keeps its registration.
    /// </summary>
    public static bool ShouldUnregister(string storedExe, string? currentExe, bool storedExists)
    {
        if (string.IsNullOrEmpty(storedExe) || string.IsNullOrEmpty(currentExe) || storedExists)
            return false;
        return !string.Equals(storedExe, currentExe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the executable from a shell open command: a quoted path up to its closing quote,
    /// else the text up to the first ".exe". Only a rooted Windows path counts.
    /// </summary>
    public static bool TryParseRegisteredExePath(string? command, out string path)
    {
        path = string.Empty;
        var text = command?.Trim();
        if (string.IsNullOrEmpty(text))
            return false;

        string candidate;
        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            if (close < 0)
                return false;
            candidate = text[1..close];
        }
        else
        {
            var end = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            candidate = end < 0 ? text : text[..(end + 4)];
        }

        // The registry holds Windows paths: a drive root (C:\) or a UNC share (\\server).
        var rooted = candidate.Length >= 3 && char.IsAsciiLetter(candidate[0]) && candidate[1] == ':' && candidate[2] is '\\' or '/'
                     || candidate.StartsWith(@"\\", StringComparison.Ordinal);
        if (!rooted)
            return false;
        path = candidate;
        return true;
    }
}
