using System;
using System.Collections.Generic;
using System.IO;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>One dropped file, reduced to what the guards need: name and size. No file system access.</summary>
public readonly record struct DroppedFileInfo(string FileName, long SizeBytes);

/// <summary>Which place a drop landed on — decides which extensions are acceptable there.</summary>
public enum DropTargetKind
{
    /// <summary>No drop target. Nothing is allowed.</summary>
    None,

    /// <summary>The image slot of a document item. Images only.</summary>
    DocumentImage,

    /// <summary>The image slot of a discount card. Images only.</summary>
    DiscountCardImage,

    /// <summary>The import-file field in the backup dialog.</summary>
    ImportFile,

    /// <summary>The code-image drop on the TOTP pane. Decided by DecideCodeImage, not Decide.</summary>
    CodeImage,
}

/// <summary>Outcome of the drop guards, in the order the checks are applied.</summary>
public enum DropVerdict
{
    /// <summary>The vault is locked. Nothing is processed, no error is shown.</summary>
    RejectLocked,

    /// <summary>More than one file was dropped.</summary>
    RejectTooMany,

    /// <summary>The file's extension is not acceptable for this target.</summary>
    RejectUnsupported,

    /// <summary>The file is larger than the per-file size cap.</summary>
    RejectTooLarge,

    /// <summary>The file passed every check.</summary>
    Accept,
}

/// <summary>
/// The checks that decide what happens when a file is dropped. Pure: a list of (name, size) pairs
/// in, a verdict out. No file system, no WPF, no vault state. Kept out of the WPF layer so it is unit-testable.
/// </summary>
public static class DroppedFileDecision
{
    /// <summary>
    /// .pdf sits in the image list, so both image targets accept PDF files.
    /// </summary>
    private static readonly string[] ImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".pdf" };
    private static readonly string[] ImportExtensions = new[] { ".iazk", ".json", ".csv" };

    /// <summary>
    /// Decide one drop. The order is fixed and is an acceptance criterion:
    /// locked → state untouched, no error, decided before the extension is looked at;
    /// one file only;
    /// extension against the target's list — runs before size, so an over-cap file with the wrong
    /// extension is "unsupported", not "too large";
    /// size against <paramref name="maxBytes"/> — runs last and uses <c>size &gt; max</c>, not <c>&gt;=</c>.
    /// </summary>
    public static DropVerdict Decide(IReadOnlyList<DroppedFileInfo> files, DropTargetKind kind, bool isVaultUnlocked, long maxBytes)
    {
        // Locked is checked before the file list, so even an empty or null drop on a locked vault
        // reports RejectLocked.
        if (!isVaultUnlocked) return DropVerdict.RejectLocked;
        // An empty drop is reported as unsupported rather than given its own verdict.
        if (files is null || files.Count == 0) return DropVerdict.RejectUnsupported;
        // Any count above one is rejected before extensions are looked at, even if every file
        // would pass.
        if (files.Count > 1) return DropVerdict.RejectTooMany;

        var file = files[0];
        if (!IsExtensionAllowed(file.FileName, kind)) return DropVerdict.RejectUnsupported;
        // A file of exactly maxBytes is accepted; a maxBytes of zero or below rejects every file
        // with content.
        if (file.SizeBytes > maxBytes) return DropVerdict.RejectTooLarge;

        return DropVerdict.Accept;
    }

    /// <summary>
    /// Unlike ImageExtensions this list has .gif and no .pdf.
    /// </summary>
    private static readonly string[] CodeImageExtensions = new[]
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif",
    };

    /// <summary>
    /// Decides which of a multi-file drop to scan, if any. Deliberately a
    /// SECOND entry point rather than a new <see cref="DropTargetKind"/>, so
    /// the existing single-file overlay target's behaviour is untouched.
    /// Mirrors the ordering of <see cref="Decide"/>: locked wins, then an
    /// empty drop, then the first file with an image extension decides:
    /// Accept with its index if it is not over the cap, RejectTooLarge if it is.
    /// With no image at all the drop is RejectUnsupported.
    /// The returned index is what the picker later preselects.
    /// </summary>
    public static (DropVerdict Verdict, int? PreselectIndex) DecideCodeImage(
        IReadOnlyList<DroppedFileInfo>? files, bool isVaultUnlocked, long maxBytes)
    {
        if (!isVaultUnlocked) return (DropVerdict.RejectLocked, null);
        if (files is null || files.Count == 0) return (DropVerdict.RejectUnsupported, null);

        // Non-image files are skipped, so a drop of a text file and a picture accepts the picture
        // at index 1.
        for (int i = 0; i < files.Count; i++)
        {
            if (!IsCodeImageExtension(files[i].FileName)) continue;
            // Only the first image decides; a later image under the cap is not tried when this one
            // is too large.
            if (files[i].SizeBytes > maxBytes) return (DropVerdict.RejectTooLarge, null);
            return (DropVerdict.Accept, i);
        }
        return (DropVerdict.RejectUnsupported, null);
    }

    private static bool IsCodeImageExtension(string fileName)
    {
        var ext = System.IO.Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext)) return false;
        foreach (var allowed in CodeImageExtensions)
        {
            if (string.Equals(allowed, ext, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when <paramref name="fileName"/> ends in one of the target's extensions. A file with no
    /// extension is rejected here, because <see cref="Path.GetExtension"/> returns an empty string and no
    /// allowed extension is empty — it falls through to <see cref="DropVerdict.RejectUnsupported"/>.
    /// </summary>
    private static bool IsExtensionAllowed(string fileName, DropTargetKind kind)
    {
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext)) return false;

        var allowed = kind switch
        {
            DropTargetKind.DocumentImage => ImageExtensions,
            DropTargetKind.DiscountCardImage => ImageExtensions,
            DropTargetKind.ImportFile => ImportExtensions,
            _ => Array.Empty<string>(),
        };

        foreach (var candidate in allowed)
        {
            if (string.Equals(candidate, ext, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
