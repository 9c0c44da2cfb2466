using System.Globalization;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Four-part application version "major.minor.build.revision" as the update feed, the MSI
/// package and the state documents write it. Each part is 0..65535; comparison goes part by part.
/// </summary>
public sealed record AppVersion(int Major, int Minor, int Build, int Revision) : IComparable<AppVersion>
{
    private const int MaxPart = ushort.MaxValue;

    /// <summary>
    /// Accepts exactly four dot-separated parts of ASCII digits, each 0..65535; no sign, spaces
    /// or empty parts, so "1.2.3" and "1.2.3.4 " are rejected.
    /// </summary>
    public static bool TryParse(string? text, out AppVersion? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var parts = text.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        var values = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length == 0 || part.Length > 5 || !part.All(char.IsAsciiDigit)
                || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out values[i])
                || values[i] > MaxPart)
            {
                return false;
            }
        }

        version = new AppVersion(values[0], values[1], values[2], values[3]);
        return true;
    }

    public int CompareTo(AppVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Build.CompareTo(other.Build);
        if (result == 0) result = Revision.CompareTo(other.Revision);
        return result;
    }

    public static bool operator <(AppVersion? left, AppVersion? right) => Compare(left, right) < 0;
    public static bool operator >(AppVersion? left, AppVersion? right) => Compare(left, right) > 0;
    public static bool operator <=(AppVersion? left, AppVersion? right) => Compare(left, right) <= 0;
    public static bool operator >=(AppVersion? left, AppVersion? right) => Compare(left, right) >= 0;

    /// <summary>Null sorts below every version.</summary>
    private static int Compare(AppVersion? left, AppVersion? right) =>
        left is null ? (right is null ? 0 : -1) : left.CompareTo(right);

    /// <summary>Canonical text, the form <see cref="TryParse"/> reads back.</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Build}.{Revision}");
}
