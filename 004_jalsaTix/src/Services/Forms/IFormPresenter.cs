/*
 * Declares the presenter that shows, dismisses and focuses a FormSession's view, and a source that
 * exposes a record form's state and working item.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.Services.Forms;

public interface IFormPresenter
{
    void Present(FormSession session);
    void Dismiss(FormSession session, FormDismissReason reason);
    void FlushPendingInput(FormSession session);
    void FocusFirstField(FormSession session);
    /// <summary>
    /// After a save, the presenter is given the FormSaveResult and runs asynchronously.
    /// </summary>
    Task RevealAfterSaveAsync(FormSession session, FormSaveResult result);
    void RestoreFocusToOrigin(FormSession session);
}

public interface IRecordPreviewSource
{
    RecordFormState Form { get; }
    BaseItem WorkingItem { get; }
}
