namespace jalsaTix.Services;

/// <summary>
/// Cross-platform runtime markers.
/// </summary>
public static class AppRuntime
{
    /// <summary>True when the app runs unpackaged.</summary>
    public static bool IsUnpackaged { get; internal set; }
}
