using System.ComponentModel;
using System.Runtime.CompilerServices;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.Resources;

namespace jalsaTix.ViewModels.Forms;

/// <summary>
/// Data model of the TOTP add/edit form.
///
/// In edit mode the form is prefilled from a clone of the selected TOTP item,
/// and the saved version is built from the form values.
/// </summary>
public sealed class TotpFormViewModel : INotifyPropertyChanged, IFormViewModel, IDisposable
{
    private string _issuer = string.Empty;
    private string _account = string.Empty;
    private string _secretInput = string.Empty;
    private jalsaTix.ItemDataLib.Totp.TotpAlgorithm _algorithm = jalsaTix.ItemDataLib.Totp.TotpParameters.Default.Algorithm;
    private int _digits = jalsaTix.ItemDataLib.Totp.TotpParameters.Default.Digits;
    private int _period = jalsaTix.ItemDataLib.Totp.TotpParameters.Default.Period;
    private IReadOnlyList<ExistingTotpAccount> _existing;
    private IDisposable _clockSubscription;
    private readonly TOTPItem _editing;
    private TotpKeyCheckResult _keyCheck = TotpKeyCheckResult.None;

    /// <summary>Prefill key carrying the add method.</summary>
    public const string PrefillMethodKey = "addMethod";
    public const string ManualMethod = "manual";
    public const string QrCodeMethod = "qr_code";

    private string _addMethod = ManualMethod;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Fires when validation needs the page to move focus to a field.</summary>
    public event EventHandler<string> FocusFieldRequested;

    public TotpFormViewModel(IEnumerable<ExistingTotpAccount> existing = null)
    {
        // The sequence is materialized once so later changes to the caller's collection do not
        // affect duplicate checks.
        _existing = existing?.ToArray() ?? Array.Empty<ExistingTotpAccount>();
        Form.InitializeHeader(AppResource.NewTOTPPageTitle, true, string.Empty);
        Form.SaveButtonText = AppResource.TOTPPageAdd;
		_clockSubscription = TotpClock.Current.Subscribe(OnClockSecondChanged);
    }

    /// <summary>Edit mode: editing a clone of item.</summary>
    public TotpFormViewModel(TOTPItem clone, IEnumerable<ExistingTotpAccount> existing = null)
    {
        ArgumentNullException.ThrowIfNull(clone);
        _editing = clone;
        _existing = existing?.ToArray() ?? Array.Empty<ExistingTotpAccount>();
        _issuer = clone.Issuer ?? string.Empty;
        _account = clone.Text ?? string.Empty;
        TotpParameters parameters = TotpParameterRules.FromItem(clone.Algorithm, clone.Digits, clone.Period);
        _algorithm = parameters.Algorithm;
        _digits = parameters.Digits;
        _period = parameters.Period;
        // The advanced section opens only when the stored parameters differ from the defaults, so
        // nondefault settings are visible when editing.
        _isAdvancedExpanded = parameters != TotpParameters.Default;
        SecretField = new TotpSecretFieldState(clone.Secret ?? string.Empty);
        Form.InitializeHeader(AppResource.TotpEditTitle, false, string.Empty);
        Form.SaveButtonText = AppResource.MenuSave;
        // The first edit-mode check assigns _keyCheck directly without raising events, since
        // nothing is bound to the form during construction.
        _keyCheck = TotpKeyCheck.Evaluate(SecretField.EffectiveSecret, Parameters, TotpClock.Current.CorrectedUtcNow);
		// This subscription is released in Dispose, which Clear also calls, so ticks stop once the
		// form is locked.
		_clockSubscription = TotpClock.Current.Subscribe(OnClockSecondChanged);
    }

    /// <summary>Completion fields, clearing and save error (PASS-022).</summary>
    public RecordFormState Form { get; } = new();

    /// <summary>True for the edit form created from an existing TOTP item.</summary>
    public bool IsEditMode => _editing != null;

    // ----- Fields -----

    public string Issuer
    {
        get => _issuer;
        set { if (Set(ref _issuer, value ?? string.Empty)) Form.NotifyFieldChanged("issuer"); }
    }

    public string Account
    {
        get => _account;
        set => Set(ref _account, value ?? string.Empty);
    }

    /// <summary>Protected/display secret field state (PASS-076/077).</summary>
    public TotpSecretFieldState SecretField { get; private set; }

    /// <summary>Binds to field state (manual input or edit display).</summary>
    public string SecretInput
    {
        // Add mode has no SecretField, so binding falls back to the plain _secretInput string.
        get => SecretField?.EntryText ?? _secretInput;
        set
        {
            string normalized = value ?? string.Empty;
            if (SecretField != null)
            {
                SecretField.OnTextChanged(normalized);
                OnSecretFieldChanged();
            }
            else if (Set(ref _secretInput, normalized))
            {
                Form.NotifyFieldChanged("secret");
                RecomputeKeyCheck();
            }
        }
    }

    /// <summary>Value for key validation (field state or manual).</summary>
    private string EffectiveSecretText => SecretField?.EffectiveSecret ?? _secretInput;

    /// <summary>Binding to IsPassword editor (PASS-076): True while masked.</summary>
    public bool IsSecretMasked =>
        SecretField is { Mode: SecretFieldMode.Editing, UsesPasswordMasking: true };

    /// <summary>Caption for Show/Hide button.</summary>
    public string SecretToggleText =>
        IsSecretRevealed ? AppResource.TotpKeyHide : AppResource.TotpKeyShow;

    /// <summary>True if the field is already shown in plain text.</summary>
    public bool IsSecretRevealed =>
        SecretField is { }
        && (SecretField.Mode == SecretFieldMode.Revealed
            || (SecretField.Mode == SecretFieldMode.Editing && !SecretField.UsesPasswordMasking));

    /// <summary>
    /// Handle for Show/Hide button (PASS-076). Before showing the current secret,
    /// ask for master confirmation through requestAccessAsync; if access is
    /// denied, the field stays masked.
    /// </summary>
    public async Task ToggleSecretAsync(Func<Task<bool>> requestAccessAsync)
    {
        ArgumentNullException.ThrowIfNull(requestAccessAsync);
        TotpSecretFieldState field = SecretField;
        if (field == null)
        {
            return;
        }
        if (IsSecretRevealed)
        {
            field.Hide();
            OnSecretFieldChanged();
            return;
        }
        if (field.Mode == SecretFieldMode.Editing)
        {
            field.ShowEntered();
            OnSecretFieldChanged();
            return;
        }
        // The lock can fire while the access prompt is awaited. Checking _isCleared after the
        // await keeps the reveal from running on a form that has already been wiped.
        if (!await requestAccessAsync() || _isCleared)
        {
            return;
        }
        field.Reveal();
        OnSecretFieldChanged();
    }

    private void OnSecretFieldChanged()
    {
        OnPropertyChanged(nameof(SecretInput));
        OnPropertyChanged(nameof(IsSecretMasked));
        OnPropertyChanged(nameof(IsSecretRevealed));
        OnPropertyChanged(nameof(SecretToggleText));
        Form.NotifyFieldChanged("secret");
        RecomputeKeyCheck();
    }

    // ----- Advanced parameters (PASS-040) -----

    public TotpAlgorithm Algorithm
    {
        get => _algorithm;
        set { if (Set(ref _algorithm, value)) RecomputeKeyCheck(); }
    }

    public int Digits
    {
        get => _digits;
        set { if (Set(ref _digits, value)) RecomputeKeyCheck(); }
    }

    public int Period
    {
        get => _period;
        set
        {
            if (Set(ref _period, value))
            {
                OnPropertyChanged(nameof(PeriodOptions));
                RecomputeKeyCheck();
            }
        }
    }

    /// <summary>Period options, including a legacy value outside the list (PASS-041).</summary>
    public IReadOnlyList<int> PeriodOptions => TotpParameterRules.PeriodOptions(_period);

    /// <summary>Current <see cref="TotpParameters"/> for binding.</summary>
    public TotpParameters Parameters => new TotpParameters(_algorithm, _digits, _period);

    private bool _isAdvancedExpanded;

    /// <summary>Advanced section expanded (PASS-040): collapsed by default.</summary>
    public bool IsAdvancedExpanded
    {
        get => _isAdvancedExpanded;
        set => Set(ref _isAdvancedExpanded, value);
    }

    // ----- Key check (PASS-032, PASS-081) -----

    public TotpKeyCheckKind KeyCheckKind => _keyCheck.Kind;

    public bool IsKeyCheckVisible => _keyCheck.Kind != TotpKeyCheckKind.None;

    public bool IsKeyValid => _keyCheck.Kind == TotpKeyCheckKind.Valid;

    public bool IsKeyInvalid => _keyCheck.Kind == TotpKeyCheckKind.Invalid;

    /// <summary>
    /// Status message ("Key is valid" / "Key is invalid"). The code is a separate element
    /// (PASS-081), so the message row stays empty before validation.
    /// </summary>
    public string KeyCheckMessage => _keyCheck.Kind switch
    {
        TotpKeyCheckKind.Valid => AppResource.TotpKeyValid,
        TotpKeyCheckKind.Invalid => AppResource.TotpKeyInvalid,
        _ => string.Empty,
    };

    /// <summary>TOTP-код по текущему вводу, сгруппированный для показа (PASS-081).</summary>
    public string KeyCheckCode => IsKeyValid ? TotpCodeFormatter.Group(_keyCheck.Code) : string.Empty;

    /// <summary>Код с ведущим пробелом для строки ключа.</summary>
    public string KeyCheckCodeSuffix => IsKeyValid ? " " + KeyCheckCode : string.Empty;

    /// <summary>
    /// Итоговый текст строки ключа: сообщение и код (PASS-081).
    /// </summary>
    public string KeyCheckText => KeyCheckMessage + KeyCheckCodeSuffix;

    public void RecomputeKeyCheck()
    {
        RecomputeKeyCheck(TotpClock.Current.CorrectedUtcNow);
    }

    private void RecomputeKeyCheck(DateTimeOffset now)
    {
        TotpKeyCheckResult result = TotpKeyCheck.Evaluate(EffectiveSecretText, Parameters, now);
        // Kind and code are compared separately so a tick that only rolls the code raises just the
        // code-related properties, not the status ones.
        bool kindChanged = result.Kind != _keyCheck.Kind;
        bool codeChanged = result.Code != _keyCheck.Code;
        _keyCheck = result;
        if (kindChanged)
        {
            OnPropertyChanged(nameof(KeyCheckKind));
            OnPropertyChanged(nameof(IsKeyCheckVisible));
            OnPropertyChanged(nameof(IsKeyValid));
            OnPropertyChanged(nameof(IsKeyInvalid));
            OnPropertyChanged(nameof(KeyCheckMessage));
        }
        if (kindChanged || codeChanged)
        {
            OnPropertyChanged(nameof(KeyCheckCode));
            OnPropertyChanged(nameof(KeyCheckCodeSuffix));
            OnPropertyChanged(nameof(KeyCheckText));
        }
        // The duplicate state depends on the key-check kind, so it must be recomputed after
        // _keyCheck is replaced.
        RecomputeDuplicate();
    }

    private void OnClockSecondChanged(object sender, DateTimeOffset now)
    {
        // Only a valid key yields a code that moves with time. None and Invalid results do not
        // depend on the clock, so ticks skip recomputing them.
        if (_keyCheck.Kind == TotpKeyCheckKind.Valid)
        {
            RecomputeKeyCheck(now);
        }
    }

    private TotpDuplicate? _duplicate;

    /// <summary>
    /// Duplicate key warning (PASS-035): shown when a valid key is identical
    /// to a stored entry.
    /// </summary>
    public string DuplicateWarning => _duplicate.HasValue
        ? string.Format(
            System.Globalization.CultureInfo.CurrentCulture, AppResource.TotpDuplicateKey, DescribeAccount(_duplicate.Value.Issuer, _duplicate.Value.Account))
        : null;

    public bool HasDuplicateWarning => _duplicate.HasValue;

    /// <summary>
    /// With issuer "Mail" and account "user", this gives "Mail (user)". With an empty account it
    /// gives just "Mail".
    /// </summary>
    private static string DescribeAccount(string issuer, string account) =>
        string.IsNullOrEmpty(account) ? issuer : issuer + " (" + account + ")";

    private void RecomputeDuplicate()
    {
        var result = (TotpDuplicate?)null;
        // In edit mode the duplicate check runs only once the secret has been changed, so an
        // unchanged key never warns against its own stored copy. A new form always checks once the
        // key is valid.
        if (_keyCheck.Kind == TotpKeyCheckKind.Valid && (SecretField is null || SecretField.IsChanged))
        {
            // The check skips the item being edited (PASS-034).
            result = TotpDuplicateDecision.Find(
                EffectiveSecretText,
                _existing.Select(a => (a.Guid, a.Issuer, a.Account, a.Secret)),
                _editing?.GUID);
        }
        // Raising the warning events only when the result actually differs keeps the clock tick
        // from re-announcing the same warning every second.
        if (Nullable.Equals(result, _duplicate))
        {
            return;
        }
        _duplicate = result;
        OnPropertyChanged(nameof(DuplicateWarning));
        OnPropertyChanged("HasDuplicateWarning");
    }

    // ----- Import (PASS-043), QR and gallery (PASS-044) -----

    /// <summary>
    /// Applies parsed account data — from an import, the QR scan
    /// or the gallery. The issuer and account are truncated to the
    /// field limits.
    /// </summary>
    public void ApplyAccount(TotpAccountData data, string method = QrCodeMethod)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A null or empty method is recorded as manual entry.
        _addMethod = string.IsNullOrEmpty(method) ? ManualMethod : method;
        Issuer = Truncate(data.Issuer, 100);
        Account = Truncate(data.Account, 256);
        if (SecretField != null)
        {
            SecretField.OnTextChanged(data.Secret);
            OnSecretFieldChanged();
        }
        else
        {
            // The plain field is written directly, and the key check runs once at the end of this
            // method instead of through the SecretInput setter.
            _secretInput = data.Secret;
            OnPropertyChanged(nameof(SecretInput));
            Form.NotifyFieldChanged("secret");
        }
        // The parameters are written to the fields rather than through the setters, so the key is
        // evaluated once for the whole batch instead of once per property.
        _algorithm = data.Parameters.Algorithm;
        _digits = data.Parameters.Digits;
        _period = data.Parameters.Period;
        OnPropertyChanged(nameof(Algorithm));
        OnPropertyChanged(nameof(Digits));
        OnPropertyChanged(nameof(Period));
        OnPropertyChanged(nameof(PeriodOptions));
        // The section is expanded but never collapsed here, so an already opened section stays
        // open after applying default parameters.
        if (data.Parameters != TotpParameters.Default)
        {
            IsAdvancedExpanded = true;
        }
        RecomputeKeyCheck();
    }

    /// <summary>
    /// The field limits are enforced in characters. For example, a 120-character issuer with max
    /// 100 keeps its first 100 characters, and null becomes an empty string.
    /// </summary>
    private static string Truncate(string value, int max) =>
        string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= max ? value : value.Substring(0, max));

    /// <summary>Builds the prefill values that the form's prefill handler reads.</summary>
    public static IReadOnlyDictionary<string, string> ToPrefill(TotpAccountData data, string method = QrCodeMethod)
    {
        return new Dictionary<string, string>
        {
            ["issuer"] = data.Issuer,
            ["text"] = data.Account,
            ["secret"] = data.Secret,
            ["algorithm"] = TotpParameterRules.StorageName(data.Parameters.Algorithm),
            ["digits"] = data.Parameters.Digits.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["period"] = data.Parameters.Period.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [PrefillMethodKey] = method,
        };
    }

    // ----- IFormViewModel (PASS-027) -----

    FormKind IFormViewModel.Kind => IsEditMode ? FormKind.EditRecord : FormKind.NewRecord;

    string IFormViewModel.AnnouncementTitle =>
        IsEditMode ? AppResource.TotpEditTitle : AppResource.NewTOTPPageTitle;

    string IFormViewModel.SavedAnnouncement =>
        string.Format(
            System.Globalization.CultureInfo.CurrentCulture, IsEditMode ? AppResource.TotpSavedAnnouncement : AppResource.TotpAddedAnnouncement, _issuer);

    string IFormViewModel.DeletedElsewhereMessage => AppResource.TotpDeletedElsewhere;

    private FormDirtyTracker _dirtyTracker;

    void IFormViewModel.TakeInitialSnapshot()
    {
        // The snapshot is built with the same fields as the save, so any field that can be saved
        // also counts toward dirty state.
        _dirtyTracker = new FormDirtyTracker(RecordFieldSnapshot.Of(BuildItem()));
    }

    bool IFormViewModel.IsDirty()
    {
        // Before a snapshot is taken, or after Clear drops the tracker, the form reports itself as
        // not dirty.
        return _dirtyTracker?.IsDirty(RecordFieldSnapshot.Of(BuildItem())) == true;
    }

    FormValidationResult IFormViewModel.Validate() => Validate();
    /// <summary>
    /// Key check for saving (PASS-033): empty secret or decodable after normalization;
    /// "key is invalid" marks the secret field as missing (AMD-017).
    /// </summary>
    public FormValidationResult Validate()
    {
        var values = new Dictionary<string, string>
        {
            ["issuer"] = _issuer,
            ["secret"] = EffectiveSecretText,
        };
        FormValidationResult result = RequiredFieldRules.Validate(
            RequiredFieldRules.RequiredKeys(RecordType.Totp),
            values);
        // An invalid key is reported as a missing secret so the same required-field flow blocks
        // the save. The Contains check keeps "secret" from being listed twice.
        if (_keyCheck.Kind == TotpKeyCheckKind.Invalid && !result.MissingKeys.Contains("secret"))
        {
            return new FormValidationResult(
                result.MissingKeys.Append("secret").ToArray());
        }
        return result;
    }

    void IFormViewModel.ShowValidationErrors(FormValidationResult result)
    {
        Form.ShowValidationErrors(result);
        if (result.MissingKeys.Contains("secret")
            && _keyCheck.Kind == TotpKeyCheckKind.Invalid)
        {
            // This runs after the generic errors are shown so that the "key is invalid" text
            // replaces the missing-field message for the secret.
            Form.SetFieldError("secret", AppResource.TotpKeyInvalid);
        }
        // Focus goes to the first missing key, which may be the appended "secret".
        string firstMissing = result.FirstMissingKey;
        if (firstMissing != null)
        {
            FocusFieldRequested?.Invoke(this, firstMissing);
        }
    }

    /// <summary>
    /// Saves the record. Callers check <see cref="Validate"/> before this method.
    /// </summary>
    async Task<FormSaveResult> IFormViewModel.SaveAsync()
    {
        Form.SetSaveError(null);
        Form.IsSaving = true;
        try
        {
            // The edit branch returns from inside the try, so the finally block still resets
            // IsSaving.
            if (_editing != null)
            {
                return await SaveEditAsync();
            }

            TOTPItem item = BuildItem();
            // Storage keeps the normalized secret.
            item.Secret = TotpSecret.Normalize(_secretInput);
            long id = await BaseViewModel.SharedDataStore.AddItemAsync(item, true);
            // An id of 0 from the store is treated as a failed insert.
            if (id == 0)
            {
                Form.SetSaveError(AppResource.ErrorSavingItem);
                return new FormSaveResult(FormSaveStatus.Failed, null);
            }
            AnalyticsService.TrackTOTPAdded(_addMethod);
            AnalyticsFunnel.RecordCreated("totp");
            TotpDataEvents.RaiseChanged();
            return new FormSaveResult(FormSaveStatus.Saved, item.GUID);
        }
        catch (Exception)
        {
            Form.SetSaveError(AppResource.ErrorSavingItem);
            return new FormSaveResult(FormSaveStatus.Failed, null);
        }
        finally
        {
            Form.IsSaving = false;
        }
    }

    /// <summary>
    /// The edit branch asks the repository to replace the record only while it exists
    /// (PASS-101). A record deleted elsewhere changes state and is not
    /// recreated by the form.
    /// </summary>
    private async Task<FormSaveResult> SaveEditAsync()
    {
        TOTPItem source = _editing;
        var updated = new TOTPItem
        {
            GUID = source.GUID,
            Issuer = _issuer,
            Text = _account,
            Secret = SecretField?.EffectiveSecret ?? string.Empty,
            Algorithm = TotpParameterRules.StorageName(_algorithm),
            Digits = _digits,
            Period = _period,
        };
        RecordUpdateResult result = await BaseViewModel.SharedDataStore.UpdateTotpIfActiveAsync(updated);
        // Missing and deleted records both map to RecordDeletedElsewhere, so the form does not
        // recreate them. Any other result counts as a failure.
        switch (result)
        {
            case RecordUpdateResult.Updated:
                AnalyticsService.TrackTOTPUpdated();
                TotpDataEvents.RaiseChanged();
                return new FormSaveResult(FormSaveStatus.Saved, source.GUID);
            case RecordUpdateResult.NotFound:
            case RecordUpdateResult.DeletedElsewhere:
                return new FormSaveResult(FormSaveStatus.RecordDeletedElsewhere, null);
            default:
                Form.SetSaveError(AppResource.ErrorSavingItem);
                return new FormSaveResult(FormSaveStatus.Failed, null);
        }
    }

    /// <summary>
    /// The form is left without a save (PASS-029): the protected display value
    /// is discarded.
    /// </summary>
    void IFormViewModel.RevertChanges()
    {
        SecretField?.Clear();
    }

    /// <summary>
    /// Блокировка (PASS-129): значения TOTP-формы затираются.
    /// </summary>
    void IFormViewModel.ClearForLock()
    {
        Clear();
    }

    /// <summary>
    /// <c>Add</c>-prefill (PASS-078): the canonical secret comes from the handoff
    /// and goes through <see cref="ApplyAccount"/> path, same as an image import.
    /// Issuer, account and parameters can be absent.
    /// </summary>
    void IFormViewModel.ApplyPrefill(IReadOnlyDictionary<string, string> prefill)
    {
        // Without a "secret" key the whole prefill is ignored, even if other values are present.
        if (prefill == null || !prefill.TryGetValue("secret", out string secret))
        {
            return;
        }
        string algorithm = prefill.TryGetValue("algorithm", out string algorithmText)
            ? algorithmText : string.Empty;
        // Missing or unparseable digits and period fall back to the defaults, and an absent
        // algorithm is passed as an empty string. FromItem then derives the final parameters from
        // these values.
        int digits = prefill.TryGetValue("digits", out string digitsText)
                && int.TryParse(digitsText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int digitsValue)
            ? digitsValue : TotpParameters.Default.Digits;
        int period = prefill.TryGetValue("period", out string periodText)
                && int.TryParse(periodText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int periodValue)
            ? periodValue : TotpParameters.Default.Period;
        TotpParameters parameters = TotpParameterRules.FromItem(algorithm, digits, period);
        var data = new TotpAccountData(
            prefill.TryGetValue("issuer", out string issuer) ? issuer : string.Empty,
            prefill.TryGetValue("text", out string account) ? account : string.Empty,
            secret,
            parameters);
        // Prefill without a method key is treated as a QR code add.
        ApplyAccount(data, prefill.TryGetValue(PrefillMethodKey, out string method) ? method : QrCodeMethod);
    }

    /// <summary>
    /// Собирает <see cref="TOTPItem"/> из значений формы для поля-снимка: тот же набор
    /// полей, что и в сохранении. Секрет берётся из поля ввода без нормализации.
    /// </summary>
    private TOTPItem BuildItem()
    {
        return new TOTPItem
        {
            Issuer = _issuer,
            Text = _account,
            Secret = EffectiveSecretText,
            Algorithm = TotpParameterRules.StorageName(_algorithm),
            Digits = _digits,
            Period = _period,
        };
    }

    // ----- Lock/close (PASS-024, PASS-029) -----

    private bool _isCleared;

    /// <summary>
    /// Master lock wipes the form values (PASS-024).
    /// </summary>
    private void Clear()
    {
        _issuer = string.Empty;
        _account = string.Empty;
        _secretInput = string.Empty;
        // This flag is read by ToggleSecretAsync after its awaited prompt.
        _isCleared = true;
        SecretField?.Clear();
        if (_editing != null)
        {
            // The clone's secret is wiped too, since the item holds the stored key.
            _editing.Secret = string.Empty;
        }
        _algorithm = TotpParameters.Default.Algorithm;
        _digits = TotpParameters.Default.Digits;
        _period = TotpParameters.Default.Period;
        _keyCheck = TotpKeyCheckResult.None;
        _duplicate = null;
        // Dropping the list of existing accounts removes their secrets from this form.
        _existing = Array.Empty<ExistingTotpAccount>();
        _dirtyTracker = null;
        // Dispose stops the clock subscription so no tick recomputes against the wiped values.
        Dispose();
        // An empty property name tells bindings that every property has changed, so one event
        // refreshes the whole page.
        OnPropertyChanged(string.Empty);
    }

    public void Dispose()
    {
        _clockSubscription?.Dispose();
        _clockSubscription = null;
        SecretField?.Clear();
        if (_editing != null)
        {
            _editing.Secret = string.Empty;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Equal values raise no event and return false, which lets callers skip dependent
        // recomputation.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
