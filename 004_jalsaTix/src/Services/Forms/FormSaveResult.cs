namespace jalsaTix.Services.Forms;

/// <summary>
/// Outcome of a form save request: status and the GUID of the saved item.
/// </summary>
public readonly record struct FormSaveResult(
    FormSaveStatus Status,
    string? SavedGuid);
