namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Содержимое файла состояния быстрого доступа (<c>jalsatix.dcq.state</c>); имена полей JSON
/// совпадают с именами свойств.
/// </summary>
public sealed class DiscountQuickAccessState
{
    public int FormatVersion { get; set; }
    public bool Enabled { get; set; }
    public DateTime? ConsentAtUtc { get; set; }
    public int? ConsentTextVersion { get; set; }
    /// <summary>"user" or "migrated_v1".</summary>
    public string? ConsentSource { get; set; }
    /// <summary>Mirror key wrapped by the platform key store, base64.</summary>
    public string? WrappedMirrorKey { get; set; }
    public DateTime? LastVerifiedAtUtc { get; set; }
    public string? LastVerifiedFingerprint { get; set; }
}
