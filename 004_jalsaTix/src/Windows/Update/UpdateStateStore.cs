/*
 * Keeps one update-state file per updates directory. Load returns an empty document when the file
 * is absent or unreadable and moves a corrupted file aside. Save writes a temp file first and
 * swaps it in. The contour goes into both the empty documents and the parsed ones.
 */
using System.IO;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Хранит состояние обновления в <c>Updates/update-state.json</c>.
/// </summary>
public sealed class UpdateStateStore
{
    private readonly string m_path;
    private readonly UpdateContour m_contour;

    public UpdateStateStore(string updatesDirectory, UpdateContour contour)
    {
        m_path = Path.Combine(updatesDirectory, "update-state.json");
        m_contour = contour;
    }

    public UpdateStateDocument Load(out bool isCorrupted)
    {
        isCorrupted = false;
        byte[] bytes;
        try
        {
            // A missing or unreadable file is treated as no state, not as corruption, so
            // isCorrupted stays false.
            if (!File.Exists(m_path)) return UpdateStateDocument.Empty(m_contour);
            bytes = File.ReadAllBytes(m_path);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return UpdateStateDocument.Empty(m_contour);
        }

        var document = UpdateStateDocumentJson.Parse(bytes, m_contour, out isCorrupted);
        // The bad file is renamed to .bad, overwriting any earlier one, so the next Load starts
        // from an empty document.
        if (isCorrupted) Quarantine();
        return document;
    }

    /// <summary>
    /// Persists the file through a same-directory temp file and <c>File.Replace</c>.
    /// </summary>
    public void Save(UpdateStateDocument document)
    {
        // Unlike Load and Clear, Save lets I/O errors reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
        var temp = m_path + ".tmp";
        File.WriteAllBytes(temp, UpdateStateDocumentJson.Serialize(document));
        if (File.Exists(m_path))
        {
            File.Replace(temp, m_path, destinationBackupFileName: null);
        }
        else
        {
            File.Move(temp, m_path);
        }
    }

    public void Clear()
    {
        try
        {
            // File.Delete does not throw for a missing file, and other I/O and access failures are
            // ignored.
            File.Delete(m_path);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Quarantine()
    {
        try
        {
            File.Move(m_path, m_path + ".bad", overwrite: true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
