using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Services.Forms;

/// <summary>
/// State-only card of an open form: model + who/why + rendering data + lifecycle
/// phase — no UI.
/// </summary>
public sealed class FormSession
{
    /// <summary>
    /// Every session starts in the Editing phase; the remaining values are copied once from the
    /// request, and only those with internal setters change later.
    /// </summary>
    internal FormSession(Guid token, FormOpenRequest request, FormPlacement placement)
    {
        Token = token;
        Kind = request.Kind;
        RecordType = request.RecordType;
        SectionGuid = request.Section?.GUID;
        Section = request.Section;
        Record = request.Record;
        RecordGuid = request.Record?.GUID;
        Origin = request.Origin;
        Presenter = request.Presenter;
        Host = request.Host;
        Placement = placement;
        Prefill = request.Prefill;
        DocumentType = request.DocumentType;
        Phase = FormPhase.Open;
    }

    public Guid Token { get; }

    public FormKind Kind { get; }

    public RecordType? RecordType { get; }

    /// <summary>
    /// Only this assembly can move the phase, so outside code cannot switch a session into Saving
    /// or any other state.
    /// </summary>
    public FormPhase Phase { get; internal set; }

    /// <summary>
    /// Per-kind view-model; assigned after creation (it needs the session first).
    /// </summary>
    public IFormViewModel? ViewModel { get; internal set; }

    /// <summary>
    /// GUID секции, с которой открыта форма.
    /// </summary>
    public string? SectionGuid { get; }
    internal Category? Section { get; }
    internal BaseItem? Record { get; }
    internal string? RecordGuid { get; }
    internal EditRecordExit? EditExitKind { get; set; }
    internal FormTrigger? CloseTrigger { get; set; }

    /// <summary>
    /// Snapshot of the record that was open before this form.
    /// </summary>
    public BaseItem? PreviouslyOpenRecord { get; internal set; }

    public FormOrigin Origin { get; }

    public IFormPresenter Presenter { get; }

    /// <summary>
    /// Page the window-modal dialogs attach to.
    /// </summary>
    public Page Host { get; internal set; }

    public FormPlacement Placement { get; internal set; }

    /// <summary>
    /// Owner prefill fields for the create session; null for edit.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Prefill { get; }

    internal DocumentType? DocumentType { get; }

    /// <summary>
    /// Last focused field marker, for restoring focus on return.
    /// </summary>
    public string? LastFocusedFieldKey { get; set; }

    public double LastScrollOffset { get; set; }
}
