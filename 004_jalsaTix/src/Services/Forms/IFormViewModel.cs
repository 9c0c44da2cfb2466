using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.Services.Forms;

/// <summary>
/// Single view-model interface shared by every form kind: one instance per open form.
/// </summary>
public interface IFormViewModel
{
    /// <summary>Kind of form this view-model backs, fixed for the instance.</summary>
    FormKind Kind { get; }

    /// <summary>
    /// Title used in screen-reader announcements.
    /// </summary>
    string AnnouncementTitle { get; }

    /// <summary>
    /// Announcement string for a completed save; null by default.
    /// </summary>
    string? SavedAnnouncement => null;

    /// <summary>
    /// Owner-prefill hook; runs before the snapshot. The default implementation does nothing.
    /// </summary>
    void ApplyPrefill(IReadOnlyDictionary<string, string> prefill)
    {
    }

    /// <summary>
    /// Snapshot of the current content — the baseline for <see cref="IsDirty"/>.
    /// </summary>
    void TakeInitialSnapshot();

    /// <summary>True when content changed relative to the snapshot.</summary>
    bool IsDirty();

    /// <summary>Shared validation pass for the current content.</summary>
    FormValidationResult Validate();

    /// <summary>
    /// Marks the flagged rows with the validation messages.
    /// </summary>
    void ShowValidationErrors(FormValidationResult result);

    /// <summary>Persists the form content.</summary>
    Task<FormSaveResult> SaveAsync();

    /// <summary>
    /// Reverts the form content to the last snapshot without closing the session.
    /// </summary>
    void RevertChanges();

    /// <summary>Clears the form content on lock/inactivity without saving.</summary>
    void ClearForLock();

    /// <summary>
    /// Message shown when the item was deleted elsewhere; null by default.
    /// </summary>
    string? DeletedElsewhereMessage => null;
}
