namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// Why an export file could not be opened; None means it was read.
/// </summary>
public enum ExportFileError
{
    None,
    /// <summary>Marker of another format version, or KDF/cipher settings this version does not read.</summary>
    UnsupportedVersion,
    /// <summary>The envelope or the decrypted content is not a readable export.</summary>
    CorruptedJson,
    /// <summary>Not enough memory for the file's Argon2id settings.</summary>
    KdfInsufficientMemory,
    /// <summary>Authentication failed: a wrong export password or a modified file.</summary>
    WrongPasswordOrTampered
}
