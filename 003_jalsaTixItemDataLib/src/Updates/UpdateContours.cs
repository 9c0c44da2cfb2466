namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// What one update contour names: the app's shown name, the product name (install folder and
/// registry key), the signed manifest's address and the MSI UpgradeCode of its packages.
/// </summary>
public sealed record UpdateContourInfo(
    UpdateContour Contour,
    string JsonName,
    string DisplayName,
    string ProductName,
    string ManifestUrl,
    string UpgradeCode);

/// <summary>
/// Contour table and the contour names used in the update feed and state documents.
/// </summary>
public static class UpdateContours
{
    private static readonly UpdateContourInfo Prod = new(
        UpdateContour.Prod, "prod", "jalsaTix", "jalsaTix",
        "https://app-downloads.example/windows/prod/release.json",
        "{6F1D2C3A-8B4E-4C7D-9A1F-2E5B7C9D0A11}");

    private static readonly UpdateContourInfo Dev = new(
        UpdateContour.Dev, "dev", "jalsaTix Dev", "jalsaTix Dev",
        "https://app-downloads.example/windows/dev/release.json",
        "{0C8E4B2D-5A17-4F3B-8D6C-9E2A1B7F4C22}");

    /// <summary>An unknown value throws rather than falling back to another contour.</summary>
    public static UpdateContourInfo Get(UpdateContour contour) => contour switch
    {
        UpdateContour.Prod => Prod,
        UpdateContour.Dev => Dev,
        _ => throw new ArgumentOutOfRangeException(nameof(contour), contour, "Unknown update contour.")
    };

    public static string ToJsonName(UpdateContour contour) => Get(contour).JsonName;

    /// <summary>Names match exactly (ordinal, lower case): "Prod" is not a contour name.</summary>
    public static bool TryParseJsonName(string? name, out UpdateContour contour)
    {
        foreach (var info in new[] { Prod, Dev })
        {
            if (string.Equals(info.JsonName, name, StringComparison.Ordinal))
            {
                contour = info.Contour;
                return true;
            }
        }

        contour = default;
        return false;
    }
}
