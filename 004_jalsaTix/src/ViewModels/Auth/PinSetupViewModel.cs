/*
 * Runs the PIN creation screen. Each digit goes into a PinEntry in create mode, and ApplyAsync
 * reacts to the event kind it returns: it updates the dots, switches to the repeat phase, restarts
 * after a mismatch, or saves. SaveAsync first asks the optional fingerprint question, then calls
 * Vault.SavePinAsync. On success it navigates away; on failure it shows an inline error and starts
 * the entry again. While m_isSaving is set, all digit and erase input is dropped. Funnel events
 * are sent only in setup contexts and never in sandbox.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Auth.Flow;
using Microsoft.Maui.Controls;

namespace jalsaTix.ViewModels.Auth
{
    public sealed class PinSetupViewModel : AuthViewModelBase
    {
        private readonly AuthFlowContext m_context;
        /// <summary>
        /// Holds the typed digits and both entry phases; this class only copies its Length into
        /// FilledCount and reacts to the event kinds it returns.
        /// </summary>
        private readonly PinEntry m_entry = new PinEntry(PinEntryMode.Create);

        private int m_filledCount;
        /// <summary>
        /// False while the first entry is typed and true after RepeatRequested; PromptText reads it
        /// and RestartEntry clears it.
        /// </summary>
        private bool m_isRepeatPhase;
        private string m_errorText;
        private string m_saveErrorText;
        private bool m_isSaving;
        /// <summary>
        /// Makes OnShown send pin_setup_shown once per instance, even if the page appears again.
        /// </summary>
        private bool m_isShownTracked;

        public PinSetupViewModel(AuthFlowContext context, PinSetupContext setupContext)
        {
            m_context = context;
            SetupContext = setupContext;
        }

        /// <summary>
        /// Assigns presenting errors.
        /// </summary>
        public Func<string, Task> ErrorPresenter { get; set; }

        /// <summary>
        /// Assigns asking about the fingerprint unlock.
        /// </summary>
        public Func<Task<bool>> FingerprintQuestion { get; set; }

        /// <summary>
        /// Gets the current PIN setup context.
        /// </summary>
        public PinSetupContext SetupContext { get; }

        /// <summary>
        /// Gets whether the PIN is being set during an inline switch from the master password.
        /// </summary>
        public bool IsSetupFlow => SetupContext != PinSetupContext.Settings;

        /// <summary>
        /// Gets whether the PIN is being changed from settings.
        /// </summary>
        public bool IsSettings => SetupContext == PinSetupContext.Settings;

        /// <summary>
        /// Gets whether the first-launch onboarding step labels are shown.
        /// </summary>
        public bool IsStepVisible => SetupContext == PinSetupContext.FirstRun;

        /// <summary>
        /// Gets whether the supporting title line is shown.
        /// </summary>
        public bool IsSubtitleVisible => IsSetupFlow;

        /// <summary>
        /// Gets how many dots are displayed.
        /// </summary>
        public int FilledCount
        {
            get => m_filledCount;
            private set => SetProperty(ref m_filledCount, value);
        }

        /// <summary>
        /// Gets the prompt for the current entry phase.
        /// </summary>
        public string PromptText => m_isRepeatPhase ? RepeatTitle() : EnterTitle();

        /// <summary>
        /// Gets the inline error text.
        /// </summary>
        public string ErrorText
        {
            get => m_errorText;
            private set => SetProperty(ref m_errorText, value);
        }

        /// <summary>
        /// Gets the inline save error text shown below the keyboard.
        /// </summary>
        public string SaveErrorText
        {
            get => m_saveErrorText;
            private set
            {
                // SetProperty returns true only when the value actually changed, so
                // IsSaveErrorVisible is raised only then; it is computed from the same field and
                // has no setter of its own.
                if (SetProperty(ref m_saveErrorText, value))
                    OnPropertyChanged(nameof(IsSaveErrorVisible));
            }
        }

        /// <summary>
        /// Gets whether the inline save error is shown.
        /// </summary>
        public bool IsSaveErrorVisible => !string.IsNullOrEmpty(m_saveErrorText);

        /// <summary>
        /// Gets whether the vault is being saved.
        /// </summary>
        public bool IsSaving
        {
            get => m_isSaving;
            private set => SetProperty(ref m_isSaving, value);
        }

        public async Task PressDigitAsync(int digit, Page page)
        {
            // Digits pressed while saving or while the fingerprint question is open are dropped
            // and never reach the entry.
            if (m_isSaving) return;

            var result = m_entry.PressDigit(digit);
            // Errors are cleared only when the entry accepted the press, so an ignored press
            // leaves the current message on screen.
            if (result.Kind != PinEntryEventKind.Ignored)
            {
                ErrorText = null;
                SaveErrorText = null;
            }

            await ApplyAsync(result, page);
        }

        public void Erase()
        {
            if (m_isSaving) return;
            // Only a DigitRemoved result changes the dots; erasing an empty entry returns another
            // kind and does nothing.
            if (m_entry.Erase().Kind == PinEntryEventKind.DigitRemoved)
                FilledCount = m_entry.Length;
        }

        public Task CancelAsync(Page page)
        {
            return m_context.Navigator.CancelPinSetupAsync(page);
        }

        private async Task ApplyAsync(PinEntryEvent result, Page page)
        {
            switch (result.Kind)
            {
                case PinEntryEventKind.DigitAdded:
                    FilledCount = m_entry.Length;
                    break;
                // The first entry is finished and the confirmation starts: the dots drop to zero,
                // and PromptText is raised by hand because it is computed from m_isRepeatPhase and
                // has no notification of its own.
                case PinEntryEventKind.RepeatRequested:
                    m_isRepeatPhase = true;
                    FilledCount = 0;
                    OnPropertyChanged(nameof(PromptText));
                    break;
                case PinEntryEventKind.Mismatch:
                    await ShowMismatchAsync();
                    break;
                // Created carries the confirmed PIN in result.Pin.
                case PinEntryEventKind.Created:
                    await SaveAsync(result.Pin, page);
                    break;
            }
        }

        private async Task ShowMismatchAsync()
        {
            TrackFunnel("pin_setup_mismatch");
            ErrorText = AppResource.PinCreateMismatch;

            // Copied to a local so the null check and the call use the same delegate.
            var presenter = ErrorPresenter;

            if (presenter != null)
                await presenter(AppResource.PinCreateMismatch);

            // Runs only after the presenter finishes, so the dots and prompt reset once the
            // message is done; both phases must then be typed again.
            RestartEntry();
        }

        private async Task SaveAsync(string pin, Page page)
        {
            IsSaving = true;
            try
            {
                // Asked before saving because the answer is passed to SavePinAsync; null means the
                // question was not asked.
                var fingerprint = await AskFingerprintAsync();
                var saved = await m_context.Vault.SavePinAsync(pin, fingerprint);

                if (saved)
                {
                    // Example: the user declines, so fingerprint is false and "off" is sent; if
                    // the question was skipped, it is null and "not_offered" is sent.
                    TrackFunnel("pin_setup_completed", ("biometric",
                        fingerprint == true ? "on" : fingerprint == false ? "off" : "not_offered"));
                    await m_context.Navigator.CompletePinSetupAsync(page, SetupContext);
                    return;
                }

                TrackFunnel("pin_setup_save_failed");
                SaveErrorText = AppResource.PinSaveFailed;
                // A failed save makes the user type the new PIN twice again; SaveErrorText stays
                // until the next accepted digit clears it.
                RestartEntry();
            }
            finally
            {
                // Also runs if saving or navigation throws, so input is unblocked while the
                // exception still reaches the caller.
                IsSaving = false;
            }
        }

        private async Task<bool?> AskFingerprintAsync()
        {
            // Yields null in Settings, on devices without fingerprint, when the vault already has
            // fingerprint enabled, or when no question hook is assigned.
            if (!IsSetupFlow || !App.IsFingerprintExists
                || m_context.Vault.IsFingerprintEnabled() || FingerprintQuestion == null)
            {
                return null;
            }

            return await FingerprintQuestion();
        }

        /// <summary>
        /// Tracks the first presentation of the setup page.
        /// </summary>
        public void OnShown()
        {
            if (m_isShownTracked) return;
            m_isShownTracked = true;
            TrackFunnel("pin_setup_shown");
        }

        private void TrackFunnel(string eventName, (string Key, string Value)? extra = null)
        {
            // Sends nothing from Settings and nothing in sandbox.
            if (!IsSetupFlow || m_context.IsSandbox)
                return;

            // Every event carries the context name, and an extra pair is added to it; for example,
            // ("biometric","on") in FirstRun gives context=FirstRun and biometric=on.
            var properties = new Dictionary<string, string> { ["context"] = SetupContext.ToString() };
            if (extra.HasValue)
                properties[extra.Value.Key] = extra.Value.Value;

            AnalyticsFunnel.Step(eventName, properties);
        }

        private void RestartEntry()
        {
            m_entry.Reset();
            m_isRepeatPhase = false;
            FilledCount = 0;
            // PromptText has no setter, so it must be raised after the phase flag is cleared.
            OnPropertyChanged(nameof(PromptText));
        }

        /// <summary>
        /// AfterMasterPassword and Settings have their own titles; FirstRun and any other context
        /// fall to the default title.
        /// </summary>
        private string EnterTitle() => SetupContext switch
        {
            PinSetupContext.AfterMasterPassword => AppResource.PinCreateNewTitle,
            PinSetupContext.Settings => AppResource.SettingPinEnter,
            _ => AppResource.PinCreateTitle,
        };

        /// <summary>
        /// Settings has its own repeat prompt; every setup context shares one.
        /// </summary>
        private string RepeatTitle() =>
            SetupContext == PinSetupContext.Settings
                ? AppResource.SettingPinEnter2
                : AppResource.PinCreateRepeatTitle;
    }
}
