namespace jalsaTix.ItemDataLib.Scanning;

/// <summary>
/// Per-platform scan method rules. Android (cards) offers only the camera; Windows (card) order: image → screen →
/// drag-and-drop; Android (TOTP) order: image → camera → link; Windows (TOTP) order: screen → image → link →
/// drag-and-drop.
/// </summary>
public static class ScanMethodDecision
{
    /// <summary>
    /// Resolves the ordered set of scan methods offered for the <paramref name="target"/> part on <paramref name="platform"/>.
    /// Some methods may be unavailable on a given platform; the caller filters availability.
    /// </summary>
    public static IReadOnlyList<ScanMethod> Resolve(CodeScanTarget target, ScanPlatform platform)
    {
        // Each tuple fixes the order in which methods are shown. Only Android cards get the camera
        // alone. The caller still filters availability.
        return (target, platform) switch
        {
            (CodeScanTarget.Card, ScanPlatform.Android) => [ScanMethod.Camera],
            (CodeScanTarget.Card, ScanPlatform.Windows) => [ScanMethod.Image, ScanMethod.Screen, ScanMethod.Drop],
            (CodeScanTarget.Totp, ScanPlatform.Android) => [ScanMethod.Image, ScanMethod.Camera, ScanMethod.Link],
            (CodeScanTarget.Totp, ScanPlatform.Windows) => [ScanMethod.Screen, ScanMethod.Image, ScanMethod.Link, ScanMethod.Drop],
            _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, "Неизвестное сочетание цели и платформы сканирования."),
        };
    }
}
