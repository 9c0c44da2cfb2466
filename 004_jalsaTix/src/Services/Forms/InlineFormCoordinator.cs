/*
 * Keeps at most one active form session and carries out what FormSessionDecision and
 * FormPlacementDecision return for the session's phase, dirty state and trigger. Every path that
 * ends a session clears Active and sets the phase to Closed before raising SessionChanged, so
 * handlers already see no open form. Before each await (the discard prompt, the save), the session
 * and its token are captured. Afterwards they are compared with Active, and the result is dropped
 * if the form was closed or replaced in the meantime. Presenters show, dismiss and focus the form,
 * and the coordinator only orders those calls.
 */
namespace jalsaTix.Services.Forms
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

using jalsaTix.ItemDataLib.Forms;
	using jalsaTix.ItemDataLib.Layout;

using jalsaTix.Services.Layout;

	using jalsaTix.ViewModels;

	using Microsoft.Maui.Controls;
	/// <summary>
	/// Служба форм: единственное место, где известно, что есть хотя бы
	/// одна открытая форма. Решения принимают чистые функции из
	/// ItemDataLib, координатор только исполняет их.
	/// </summary>
	public sealed class InlineFormCoordinator
	{
		/// <summary>
		/// The default Lazy&lt;T&gt; mode creates the instance once even when first reached from
		/// several threads, and the private constructor leaves Current as the only way to get it.
		/// </summary>
		private static readonly Lazy<InlineFormCoordinator> s_instance =
			new Lazy<InlineFormCoordinator>(() => new InlineFormCoordinator());
		public static InlineFormCoordinator Current => s_instance.Value;
		 private InlineFormCoordinator()
		{
		}

		/// <summary>
		/// Null whenever no form is open; only the coordinator replaces it.
		/// </summary>
		public FormSession Active { get; private set; }

		public bool IsOpen => Active != null;

		public event EventHandler<FormSessionChangedEventArgs> SessionChanged;

		public async Task RequestSaveAsync()
		{
			FormSession session = Active;
			if (session == null)
			{
				return;
			}

			// Saving starts only when the decision for the current phase, dirty state and Save
			// trigger is StartSave; any other decision leaves the form untouched.
			if (FormSessionDecision.Resolve(session.Phase, session.ViewModel.IsDirty(), FormTrigger.Save)
				!= FormDecision.StartSave)
			{
				return;
			}

			// Pending input is flushed before Validate so the last typed value is part of the
			// check and the save.
			session.Presenter.FlushPendingInput(session);

			FormValidationResult validation = session.ViewModel.Validate();
			// Any missing required key keeps the form open in its current phase, marks the fields
			// and announces the requirement instead of saving.
			if (validation.MissingKeys.Count > 0)
			{
				session.ViewModel.ShowValidationErrors(validation);
				FormAnnouncer.Announce(Resources.AppResource.FormFieldRequired);
				return;
			}

			// The token is captured before the await so that the check after SaveAsync can tell
			// whether this same session is still active.
			Guid token = session.Token;
			session.Phase = FormPhase.Saving;
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.PhaseChanged, session));

			FormSaveResult result = await BaseViewModel.TrackPendingWrite(session.ViewModel.SaveAsync());

			// If the form was destroyed, closed or replaced while saving, the result is ignored
			// and no finish step runs for it.
			if (!ReferenceEquals(Active, session) || Active?.Token != token)
			{
				return;
			}

			switch (result.Status)
			{
				case FormSaveStatus.Saved:
					FinishSaved(session, result);
					break;
				case FormSaveStatus.SectionDeletedElsewhere:
					await FinishSectionDeletedElsewhereAsync(session);
					break;
				case FormSaveStatus.RecordDeletedElsewhere:
					await FinishRecordDeletedElsewhereAsync(session);
					break;
				default:
					// Any other status puts the form back to Open so the user can retry, and
					// announces the save error.
					session.Phase = FormPhase.Open;
					SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.PhaseChanged, session));
					FormAnnouncer.Announce(Resources.AppResource.ErrorSavingItem);
					break;
			}
		}

		/// <summary>Открывает форму: тип раскладки и состояние секции рабочего стола
		/// фиксируются при открытии.</summary>
		public async Task<bool> RequestOpenAsync(FormOpenRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			FormSession current = Active;
			if (current != null)
			{
				// Asking again for the form that is already open only refocuses it and returns
				// false, so the caller does not treat it as newly opened.
				if (IsSameForm(current, request))
				{
					current.Presenter.FocusFirstField(current);
					return false;
				}

				// The open is abandoned if the current form may not close or the user chooses to
				// keep editing.
				if (!await TryCloseForOpenOtherFormAsync(current))
				{
					return false;
				}
			}

			// Placement is fixed from the layout and the category-section flag as they are now;
			// later width changes go through NotifyLayoutChanged.
			AdaptiveLayout layout = AdaptiveLayoutService.Current.CurrentLayout;
			bool categoryFlag = AdaptiveSessionState.Current.IsCategorySectionOpen;
			FormPlacement placement = FormPlacementDecision.Resolve(
				request.Kind,
				request.RecordType,
				layout,
				categoryFlag);

			FormSession opened = new FormSession(Guid.NewGuid(), request, placement);
			// A new record owned by the Categories area that gets a host remembers the selected
			// item in PreviouslyOpenRecord, then clears the selection.
			if (request.Kind == FormKind.NewRecord && placement.Host != FormHostKind.None
				&& FormPlacementDecision.ResolveOwnerArea(request.RecordType) == FormOwnerArea.Categories)
			{
				AdaptiveSessionState state = AdaptiveSessionState.Current;
				opened.PreviouslyOpenRecord = state.SelectedItem;
				state.SelectedItem = null;
			}

			// Active is set before Present so that the presenter and any handler it triggers
			// already see this session.
			Active = opened;
			request.Presenter.Present(opened);

			// A presenter that closed the form while presenting it still counts as an open, but
			// snapshot, prefill, focus and the Opened event are skipped.
			if (!ReferenceEquals(Active, opened))
			{
				// Форма закрылась ещё во время показа.
				return true;
			}

			// The snapshot is taken before prefill, so it holds the values from before the prefill
			// is applied.
			opened.ViewModel.TakeInitialSnapshot();
			opened.ViewModel.ApplyPrefill(opened.Prefill);
			request.Presenter.FocusFirstField(opened);
			FormAnnouncer.Announce(opened.ViewModel.AnnouncementTitle);
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Opened, opened));
			return true;
		}

		public async Task<bool> RequestLeaveAsync(FormTrigger trigger)
		{
			FormSession session = Active;
			if (session == null)
			{
				return true;
			}

			// Returns whether the caller may go on. Closing without a question, a confirmed
			// discard, or keeping the form give true, and every other decision gives false.
			switch (FormSessionDecision.Resolve(session.Phase, session.ViewModel.IsDirty(), trigger))
			{
				case FormDecision.CloseThenProceed:
					FinishClose(session, trigger);
					return true;
				case FormDecision.AskThenProceed:
					return await AskDiscardAndCloseAsync(session, trigger);
				case FormDecision.ProceedKeepForm:
					return true;
				default:
					return false;
			}
		}

		public async Task RequestCloseAsync(FormTrigger trigger)
		{
			FormSession session = Active;
			if (session == null)
			{
				return;
			}

			// Same decisions as for leaving, but nothing is returned; DestroyThenProceed tears the
			// form down through DestroyForLock, and the other decisions leave it open.
			switch (FormSessionDecision.Resolve(session.Phase, session.ViewModel.IsDirty(), trigger))
			{
				case FormDecision.CloseThenProceed:
					FinishClose(session, trigger);
					return;
				case FormDecision.AskThenProceed:
					await AskDiscardAndCloseAsync(session, trigger);
					return;
				case FormDecision.DestroyThenProceed:
					DestroyForLock();
					break;
			}
		}

		public void CloseWithoutQuestion()
		{
			FormSession session = Active;
			// Acts only in the Open phase, so a form that is saving or showing the discard prompt
			// stays. A dirty form is closed without a prompt, recorded as a CancelButton close.
			if (session == null || session.Phase != FormPhase.Open)
			{
				return;
			}

			FinishClose(session, FormTrigger.CancelButton);
		}

		public void NotifyLayoutChanged()
		{
			FormSession session = Active;
			if (session == null)
			{
				return;
			}

			// A width change moves the form only when the decision is ProceedKeepForm; every other
			// decision leaves placement as it is.
			if (FormSessionDecision.Resolve(session.Phase, session.ViewModel.IsDirty(), FormTrigger.WidthChange)
				!= FormDecision.ProceedKeepForm)
			{
				return;
			}

			AdaptiveLayout layout = AdaptiveLayoutService.Current.CurrentLayout;
			bool categoryFlag = AdaptiveSessionState.Current.IsCategorySectionOpen;
			FormPlacement placement = FormPlacementDecision.Resolve(
				session.Kind,
				session.RecordType,
				layout,
				categoryFlag);

			if (placement.Equals(session.Placement))
			{
				return;
			}

			FormHostKind previousHost = session.Placement.Host;
			session.Placement = placement;
			// When the host stays the same, the new placement is only stored. A new host dismisses
			// the form with Moved and presents the same session again, keeping its token and view
			// model.
			if (placement.Host != previousHost)
			{
				session.Presenter.Dismiss(session, FormDismissReason.Moved);
				session.Presenter.Present(session);
				SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Moved, session));
			}
		}

		public void DestroyForLock()
		{
			FormSession session = Active;
			if (session == null)
			{
				return;
			}

			// Runs in any phase and without reverting or restoring focus; a save in progress then
			// finds Active changed and drops its result.
			session.ViewModel.ClearForLock();
			session.Presenter.Dismiss(session, FormDismissReason.Destroyed);
			Active = null;
			session.Phase = FormPhase.Closed;
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Closed, session));
		}

		public void CloseSectionFormIfMatching(string sectionGuid, IReadOnlyCollection<string> deletedRecordGuids)
		{
			FormSession session = Active;
			if (session == null)
			{
				return;
			}

			bool matches;
			// New-record and section-edit forms match by section GUID. Record-edit forms match
			// when their record GUID is in the deleted set, so with record "a" and deleted
			// {"a","b"} the form closes, while a null or empty set never matches. Other kinds
			// never match.
			switch (session.Kind)
			{
				case FormKind.NewRecord:
				case FormKind.EditSection:
					matches = string.Equals(session.SectionGuid, sectionGuid, StringComparison.Ordinal);
					break;
				case FormKind.EditRecord:
					string recordGuid = session.RecordGuid;
					matches = deletedRecordGuids != null
						&& deletedRecordGuids.Count > 0
						&& recordGuid != null
						&& deletedRecordGuids.Contains(recordGuid);
					break;
				default:
					matches = false;
					break;
			}

			if (!matches)
			{
				return;
			}

			session.ViewModel.ClearForLock();
			Active = null;
			session.Phase = FormPhase.Closed;
			session.Presenter.Dismiss(session, FormDismissReason.Cancelled);
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Closed, session));
		}

		private static bool IsSameForm(FormSession active, FormOpenRequest request)
		{
			// Kind and record type must agree. Record edits then compare record GUIDs and all
			// other kinds compare section GUIDs, ordinally, and two null GUIDs count as equal.
			if (active.Kind != request.Kind)
			{
				return false;
			}

			if (active.RecordType != request.RecordType)
			{
				return false;
			}

			if (request.Kind == FormKind.EditRecord)
			{
				return string.Equals(active.RecordGuid, request.Record?.GUID, StringComparison.Ordinal);
			}

			return string.Equals(active.SectionGuid, request.Section?.GUID, StringComparison.Ordinal);
		}

		private async Task<bool> TryCloseForOpenOtherFormAsync(FormSession current)
		{
			switch (FormSessionDecision.Resolve(current.Phase, current.ViewModel.IsDirty(), FormTrigger.OpenOtherForm))
			{
				case FormDecision.CloseThenProceed:
					FinishClose(current, FormTrigger.OpenOtherForm);
					return true;
				case FormDecision.AskThenProceed:
					return await AskDiscardAndCloseAsync(current, FormTrigger.OpenOtherForm);
				default:
					return false;
			}
		}

		/// <summary>
		/// Спрашивает о потере изменений и закрывает активную форму, если
		/// пользователь согласился.
		/// </summary>
		private async Task<bool> AskDiscardAndCloseAsync(FormSession current, FormTrigger trigger)
		{
			Guid token = current.Token;
			// The Confirming phase holds the form while the dialog is up; no SessionChanged is
			// raised for it.
			current.Phase = FormPhase.Confirming;
			DiscardChoice choice = await FormDialogService.AskDiscardChangesAsync(current.Host);

			if (!ReferenceEquals(Active, current) || Active?.Token != token)
			{
				return false;
			}

			// Keeping the edits returns the form to Open and reports that the caller may not
			// proceed.
			if (choice == DiscardChoice.KeepEditing)
			{
				current.Phase = FormPhase.Open;
				return false;
			}

			FinishClose(current, trigger);
			return true;
		}

		private void FinishClose(FormSession session, FormTrigger trigger)
		{
			session.CloseTrigger = trigger;
			if (session.Kind == FormKind.EditRecord)
			{
				// The exit kind of a record edit depends on whether the form sat in the side
				// panel, and the edits are reverted before the session is dropped.
				session.EditExitKind = session.Placement.Host == FormHostKind.SidePanel
					? FormSessionDecision.ResolveSidePanelEditExit(trigger)
					: FormSessionDecision.ResolveEditRecordExit(trigger);
				session.ViewModel.RevertChanges();
			}

			Active = null;
			session.Phase = FormPhase.Closed;
			session.Presenter.Dismiss(session, FormDismissReason.Cancelled);
			// Focus goes back to where the form was opened from only after the form is dismissed.
			session.Presenter.RestoreFocusToOrigin(session);
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Closed, session));
		}

		private void FinishSaved(FormSession session, FormSaveResult result)
		{
			Active = null;
			session.Phase = FormPhase.Closed;
			session.Presenter.Dismiss(session, FormDismissReason.Saved);
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Closed, session));
			// The reveal task is started without being awaited, so the announcement follows at
			// once.
			session.Presenter.RevealAfterSaveAsync(session, result);
			// Section forms announce fixed texts; record forms use the view model's own saved
			// text, or the general record text when it is null.
			string announcement = session.Kind switch
			{
				FormKind.NewSection => Resources.AppResource.SectionCreatedAnnouncement,
				FormKind.EditSection => Resources.AppResource.SectionSavedAnnouncement,
				_ => session.ViewModel.SavedAnnouncement ?? Resources.AppResource.RecordSavedAnnouncement
			};
			FormAnnouncer.Announce(announcement);
		}
		private async Task FinishSectionDeletedElsewhereAsync(FormSession session)
		{
			// The form is closed before the message dialog, so no form is active while the message
			// shows.
			Active = null;
			session.Phase = FormPhase.Closed;
			session.Presenter.Dismiss(session, FormDismissReason.Cancelled);
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Closed, session));
			string message = Resources.AppResource.SectionDeletedElsewhere;
			await FormDialogService.ShowMessageAsync(session.Host, string.Empty, message);
			FormAnnouncer.Announce(message);
		}
		private async Task FinishRecordDeletedElsewhereAsync(FormSession session)
		{
			// The record card is closed as well, no edits are reverted, and the message dialog
			// appears only when the view model supplies a non-empty text.
			session.EditExitKind = EditRecordExit.CloseRecordCard;
			Active = null;
			session.Phase = FormPhase.Closed;
			session.Presenter.Dismiss(session, FormDismissReason.Cancelled);
			SessionChanged?.Invoke(this, new FormSessionChangedEventArgs(FormSessionChangeKind.Closed, session));
			string message = session.ViewModel.DeletedElsewhereMessage ?? string.Empty;
			if (!string.IsNullOrEmpty(message))
			{
				await FormDialogService.ShowMessageAsync(session.Host, string.Empty, message);
				FormAnnouncer.Announce(message);
			}
		}
	}
}
