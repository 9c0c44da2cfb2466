namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Title a list row shows while its record is edited in a form; a placeholder is drawn dimmed.
/// </summary>
public sealed record RowPreviewTitle(string Text, bool IsPlaceholder);

public static class RowPreviewDecision
{
    /// <summary>Opacity of a row that shows a placeholder title (as section tiles dim theirs).</summary>
    public const double PlaceholderOpacity = 0.6;

    /// <summary>
    /// The pending change previews the row when both carry the same record GUID
    /// (compared case-insensitively); a row without a GUID is never previewed.
    /// </summary>
    public static bool IsPreviewOf(string rowGuid, string pendingGuid) =>
        !string.IsNullOrEmpty(rowGuid)
        && string.Equals(rowGuid, pendingGuid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The typed name when there is one; a new record with no name yet shows the form's title as
    /// a placeholder.
    /// </summary>
    public static RowPreviewTitle ResolveTitle(string text, bool isNew, string formTitle)
    {
        if (!string.IsNullOrWhiteSpace(text))
            return new RowPreviewTitle(text, false);
        return isNew
            ? new RowPreviewTitle(formTitle ?? string.Empty, true)
            : new RowPreviewTitle(text ?? string.Empty, false);
    }

    public static double ResolveOpacity(bool isPlaceholder) => isPlaceholder ? PlaceholderOpacity : 1d;
}
