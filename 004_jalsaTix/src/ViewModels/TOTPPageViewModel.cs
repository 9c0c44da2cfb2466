/*
 * Loads TOTP entries from the data store, turns each into a TotpRowViewModel, and exposes a
 * filtered view of those rows to the page. Every load goes through _reloadGate, which runs
 * LoadItemsCoreAsync and reports its running state into IsBusy. A completed load rebuilds
 * _allItems, carrying reveal state over by GUID. It then reapplies Query to produce TotpItems and
 * raises ListReloaded. After that it refreshes the time-sync status and rebinds the session's
 * selected item. StartUpdates and StopUpdates attach the shared clock, which pushes each tick into
 * every row.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Subscriptions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.Security.Cryptography;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Totp;

namespace jalsaTix.ViewModels
{
    public class TOTPPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Built in the constructor with LoadItemsCoreAsync as its work; LoadItemsAsync is the only
        /// caller of RequestAsync, and its RunningChanged event feeds IsBusy.
        /// </summary>
        private readonly CoalescingReloadGate _reloadGate;
        /// <summary>
        /// Non-null only between StartUpdates and StopUpdates; disposing it ends the per-second
        /// calls to OnClockSecondChanged.
        /// </summary>
        private IDisposable? _clockSubscription;
        private ObservableCollection<TotpRowViewModel> _totpItems = new();
        /// <summary>
        /// Full composed list, whatever the query; TotpItems holds the same row instances filtered,
        /// so reveal or selection state set on a row shows in both.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TotpRowViewModel> _allItems
            = System.Array.Empty<TotpRowViewModel>();
        private string _query = string.Empty;
        private bool _showNothingFound;
        private bool _showEmptyList;
        /// <summary>
        /// Starts as the single-pane presentation; the RowPresentation setter replaces it and
        /// pushes the new value into every row.
        /// </summary>
        private TotpRowPresentation _rowPresentation
            = TotpRowPresentationDecision.Resolve(
                true, ContentPaneCount.Single);
        /// <summary>
        /// Kept across reloads: ApplyLoaded marks the new row whose GUID matches as selected, so
        /// the highlight survives a refresh.
        /// </summary>
        private string? _selectedGuid;
        private bool _isTimeSynced;
        private string _timeSyncStatus;
        private bool _showTimeSyncWarning;
        private bool _isLoadError;
        private string _loadErrorMessage = string.Empty;
        /// <summary>
        /// Makes Detach run its unsubscribe and StopUpdates only once.
        /// </summary>
        private bool _detached;

        public ObservableCollection<TotpRowViewModel> TotpItems
        {
            get => _totpItems;
            // The whole collection is swapped rather than edited in place, so the binding sees one
            // change per filter or load.
            set => SetProperty(ref _totpItems, value);
        }

        public System.Collections.Generic.IReadOnlyList<TotpRowViewModel> AllItems => _allItems;

        /// <summary>
        /// Filter text applied to <see cref="AllItems"/>. Setting raises
        /// <see cref="PropertyChanged"/> so the "ничего не найдено" label is
        /// re-evaluated after filtering (matches <c>ItemPageViewModel.Query</c>).
        /// </summary>
        public string Query
        {
            get => _query;
            set
            {
                // Null becomes empty so the comparison and filtering never see null; assigning the
                // current text returns early and does not refilter.
                if (value == null)
                    value = string.Empty;
                if (_query == value)
                    return;
                _query = value;
                OnPropertyChanged();
                ApplyQuery();
            }
        }

        /// <summary>
        /// True when the list is empty because the user's filter matched nothing
        /// AND there are items that genuinely could match it. Drives the
        /// "ничего не найдено" badge in the master header.
        /// </summary>
        public bool ShowNothingFound
        {
            get => _showNothingFound;
            private set => SetProperty(ref _showNothingFound, value);
        }

        /// <summary>
        /// True when there are zero TOTP items in storage at all — the user has
        /// not added any cards yet. The badge reads "нет карточек".
        /// </summary>
        public bool ShowEmptyList
        {
            get => _showEmptyList;
            private set => SetProperty(ref _showEmptyList, value);
        }

        public TotpRowPresentation RowPresentation
        {
            get => _rowPresentation;
            set
            {
                if (_rowPresentation == value)
                    return;
                _rowPresentation = value;
                // Every row is updated, including rows hidden by the filter; a row's Presentation
                // setter collapses its revealed code, so a layout change hides all codes.
                foreach (TotpRowViewModel item in _allItems)
                    item.Presentation = value;
                OnPropertyChanged();
            }
        }

        public string SelectedGuid => _selectedGuid;

        /// <summary>
        /// Raised after <c>LoadItemsAsync</c> has populated <c>TotpItems</c>, so the
        /// page can restore its remembered selection once the rows exist.
        /// </summary>
        public event EventHandler ListReloaded;

        public bool IsTimeSynced
        {
            get => _isTimeSynced;
            set => SetProperty(ref _isTimeSynced, value);
        }

        public string TimeSyncStatus
        {
            get => _timeSyncStatus;
            set => SetProperty(ref _timeSyncStatus, value);
        }

        public bool ShowTimeSyncWarning
        {
            get => _showTimeSyncWarning;
            set => SetProperty(ref _showTimeSyncWarning, value);
        }

        public bool IsLoadError
        {
            get => _isLoadError;
            set => SetProperty(ref _isLoadError, value);
        }

        public string LoadErrorMessage
        {
            get => _loadErrorMessage;
            set => SetProperty(ref _loadErrorMessage, value);
        }

        // Event to handle the execution of the result
        public delegate void ExecuteResult();
        public event ExecuteResult ExecuteResultEvent;

        public Command LoadItemsCommand { get; set; }

        public string SubscriptionNameShort
        {
            get
            {
                // Any subscription type not listed falls back to the Optimum name; with no active
                // subscription the "no subscription" text is returned.
                if (Subscriptions.Subscriptions.Instance.IsSubscriptionActive())
                {
                    return Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() switch
                    {
                        Subscriptions.Subscriptions.TypeSubscription.Optimum => AppResource.SubscriptionNameOptimum,
                        Subscriptions.Subscriptions.TypeSubscription.Trial => AppResource.SubscriptionNameTrial,
                        Subscriptions.Subscriptions.TypeSubscription.Beta => "Beta",
                        _ => AppResource.SubscriptionNameOptimum
                    };
                }
                else
                {
                    return AppResource.SubscriptionNoActive;
                }
            }
        }

        /// <summary>
        /// SubscriptionNameShort has no backing field and is recomputed on each read, so callers
        /// must invoke this to make bindings read it again.
        /// </summary>
        public void SubscriptionNameChanged()
        {
            OnPropertyChanged(nameof(SubscriptionNameShort));
        }

        public TOTPPageViewModel()
        {
            _reloadGate = new CoalescingReloadGate(LoadItemsCoreAsync);
            // The running flag is posted to the main thread before it is assigned to IsBusy.
            _reloadGate.RunningChanged += (_, running) =>
                BeginOnMainThread(() => IsBusy = running);
            // The event is raised only after the awaited load has finished, so listeners see the
            // reloaded list.
            LoadItemsCommand = new Command(async () =>
            {
                await LoadItemsAsync();
                ExecuteResultEvent?.Invoke();
            });

            // Static event subscription; it holds this view model until Detach removes the
            // handler.
            TotpDataEvents.Changed += OnTotpDataChanged;

            _isTimeSynced = false;
            // "Checking" text is shown until the first CheckTimeSyncAsync call finishes after a
            // load.
            _timeSyncStatus = AppResource.TOTPTimeSyncChecking;
            _showTimeSyncWarning = false;
        }

        internal Task LoadItemsAsync()
        {
            // All reloads, from the command or data-change events, funnel through the gate instead
            // of calling LoadItemsCoreAsync directly.
            return _reloadGate.RequestAsync();
        }

        private async Task LoadItemsCoreAsync()
        {
            // A null result is treated as a load failure by ApplyLoaded, not as an empty list.
            IEnumerable<TOTPItem>? totpItems = await DataStore.GetTOTPItemsAsync();
            IEnumerable<TOTPItem>? rawItems = totpItems;

            // ApplyLoaded sets bound properties, so it is marshalled to the main thread unless the
            // code is already running there.
            if (!MainThread.IsMainThread)
                await MainThread.InvokeOnMainThreadAsync(() => ApplyLoaded(rawItems));
            else
                ApplyLoaded(rawItems);

            // The sync check runs after the list is applied, so the rows are shown before the time
            // status updates.
            await CheckTimeSyncAsync();

            // Rebinding uses _allItems, not the filtered TotpItems, so an item hidden by the query
            // can still stay selected.
            AdaptiveSessionState.Current.RebindSelectedItem(
                _allItems.Select(v => v.Item));
        }

        private void ApplyLoaded(IEnumerable<TOTPItem>? totpItems)
        {
            // On failure both lists are emptied and both badges hidden so only the error shows;
            // ListReloaded still fires so the page can react.
            if (totpItems == null)
            {
                IsLoadError = true;
                LoadErrorMessage = AppResource.ItemsLoadErrorMessage;
                _allItems = System.Array.Empty<TotpRowViewModel>();
                TotpItems = new ObservableCollection<TotpRowViewModel>();
                ShowEmptyList = false;
                ShowNothingFound = false;
                ListReloaded?.Invoke(this, EventArgs.Empty);
                return;
            }

            IsLoadError = false;
            LoadErrorMessage = string.Empty;

            // Keyed by GUID with ordinal comparison; ToDictionary throws if the previous list held
            // two rows with the same GUID.
            Dictionary<string, TotpRowViewModel> previousByGuid
                = _allItems.ToDictionary(r => r.Guid, StringComparer.Ordinal);

            var rows = new List<TotpRowViewModel>();
            // Compose without a query gives the full ordered list; each item gets a new row built
            // with the current presentation.
            foreach (TOTPItem item in TotpListComposer.Compose(totpItems))
            {
                var row = new TotpRowViewModel(item, _rowPresentation);
                // A row whose GUID existed before takes over that row's reveal state, so a reload
                // during a reveal does not collapse the code.
                if (previousByGuid.TryGetValue(item.GUID, out TotpRowViewModel previous))
                    row.RestoreRevealFrom(previous);
                row.IsSelected = item.GUID == _selectedGuid;
                rows.Add(row);
            }

            // Must be assigned before ApplyQuery, which reads _allItems to build the visible list.
            _allItems = rows;
            ApplyQuery();
            ListReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Recomputes <see cref="TotpItems"/> from <see cref="AllItems"/> using
        /// the current <see cref="Query"/>. Called after a load completes and
        /// every time <see cref="Query"/> changes — the master search box
        /// drives this through the binding so there's no separate
        /// "apply search" command to wire up.
        /// </summary>
        private void ApplyQuery()
        {
            // Maps composed items back to the existing row instances so filtering never builds new
            // rows; composed items with no matching GUID are skipped.
            var byGuid = _allItems.ToDictionary(r => r.Guid, StringComparer.Ordinal);
            // The rows' own items are recomposed with the query, so TotpItems keeps the composer's
            // order and filtering.
            IReadOnlyList<TOTPItem> composed = TotpListComposer.Compose(
                _allItems.Select(r => r.Item),
                _query);
            var rows = new ObservableCollection<TotpRowViewModel>();
            foreach (TOTPItem item in composed)
            {
                if (byGuid.TryGetValue(item.GUID, out TotpRowViewModel row))
                    rows.Add(row);
            }

            TotpItems = rows;
            // With 0 items and no error, ShowEmptyList is true and ShowNothingFound false. With 3
            // items and a query matching none, ShowNothingFound is true. After a load error both
            // stay false.
            ShowEmptyList = _allItems.Count == 0 && !IsLoadError;
            ShowNothingFound = _allItems.Count > 0 && rows.Count == 0;
        }

        public void ApplySelection(string guid)
        {
            // A null guid clears the selection: no row matches, and every row is also hidden
            // below.
            _selectedGuid = guid;
            foreach (var item in _allItems)
            {
                item.IsSelected = guid != null && item.Guid == guid;
                // Deselect is the single page-level reset: every row's
                // computing panel goes away and its timer stops. Re-selecting
                // leaves the code hidden behind a fresh tap, so the spec's
                // "тайминг не запускается при выборе другой записи" holds.
                if (guid == null)
                    item.Hide();
            }
        }

        private void OnTotpDataChanged(object? sender, EventArgs e)
        {
            // Routed through the command on the main thread, so ExecuteResultEvent also fires
            // after data changes.
            BeginOnMainThread(() => LoadItemsCommand.Execute(null));
        }

        public void Detach()
        {
            // A second call returns at once, so the handler is not removed twice and StopUpdates
            // does not run again.
            if (_detached) return;
            _detached = true;
            TotpDataEvents.Changed -= OnTotpDataChanged;
            StopUpdates();
        }

        public async Task CheckTimeSyncAsync()
        {
            try
            {
                TimeSyncStatus status = await Services.TOTP.CheckTimeSyncAsync();
                // Counts as synced only when the time is both synchronized and accurate.
                IsTimeSynced = status.IsSynchronized && status.IsAccurate;
                 
                // An accurate clock hides the warning; the text then tells a synchronized time
                // apart from a plain system time.
                if (status.IsAccurate)
                {
                    TimeSyncStatus = status.IsSynchronized 
                        ? AppResource.TOTPTimeSyncSynchronized
                        : AppResource.TOTPTimeSyncSystemTime;
                    ShowTimeSyncWarning = false;
                }
                else
                {
                    // Show specific warning
                    if (!string.IsNullOrEmpty(status.Warning))
                    {
                        // Parse specific warning messages
                        if (status.Warning.Contains("System time difference:"))
                        {
                            double offset = Math.Abs(status.TimeOffsetSeconds);
                            TimeSyncStatus = string.Format(AppResource.TOTPTimeSyncWarningOffset, offset.ToString("F0"));
                        }
                        else if (status.Warning.Contains("Failed to check time:"))
                        {
                            TimeSyncStatus = AppResource.TOTPTimeSyncFailed;
                        }
                        else
                        {
                            // Unrecognised warning text is shown to the user as is.
                            TimeSyncStatus = status.Warning;
                        }
                    }
                    else
                    {
                        TimeSyncStatus = AppResource.TOTPTimeSyncProblem;
                    }
                    ShowTimeSyncWarning = true;
                }
            }
            catch (Exception)
            {
                // Any exception from the check leaves the view in the failed state with the
                // warning shown.
                IsTimeSynced = false;
                TimeSyncStatus = AppResource.TOTPTimeSyncFailed;
                ShowTimeSyncWarning = true;
            }
        }

        public void HideAllCodes()
        {
            // Hides every row, including rows filtered out of TotpItems.
            foreach (var item in _allItems)
                item.Hide();
        }

        public void StartUpdates()
        {
            // Calling this while already subscribed does nothing, so ticks are never delivered
            // twice.
            if (_clockSubscription == null)
                _clockSubscription = TotpClock.Current.Subscribe(OnClockSecondChanged);
        }

        public void StopUpdates()
        {
            // Clearing the field lets a later StartUpdates subscribe again; calling this when
            // already stopped does nothing.
            _clockSubscription?.Dispose();
            _clockSubscription = null;
        }

        private void OnClockSecondChanged(object? sender, DateTimeOffset now)
        {
            // Ticks go to all rows, filtered ones included, so a row shows current values as soon
            // as the query reveals it again.
            foreach (TotpRowViewModel item in _allItems)
                item.Update(now);
        }
    }

    /// <summary>
    /// Immutable data + live projection (code / seconds / fill / next code) for one TOTP row.
    /// Code is computed on construction and on each tick only while the row is revealed.
    /// </summary>
    public sealed partial class TotpRowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null when the key is invalid; Compute throws in that case.
        /// </summary>
        private readonly byte[] _key;
        private readonly TotpParameters _parameters;

        private string _code = string.Empty;
        private string _nextCode;
        /// <summary>
        /// Starts at long.MinValue; NextCodeText computes from _counter + 1, and RestoreRevealFrom
        /// compares it with the previous row's deadline.
        /// </summary>
        private long _counter = long.MinValue;
        private string _codeText = string.Empty;
        private int _secondsLeft;
        private double _fraction;
        private bool _isWarning;
        private bool _isRevealed;
        /// <summary>
        /// Counter value up to which a reveal may be carried over a reload; Expand sets it to
        /// long.MaxValue.
        /// </summary>
        private long _revealUntilCounter = long.MinValue;
        private bool _isSelected;
        private bool _isPointerOver;
        private bool _hasFocus;
        private bool _isMenuOpen;
        private TotpRowPresentation _presentation;

        /// <summary>
        /// The row's composed screen name (locale format string) —
        /// precomputed on the reveal/timer state machine, not by per-frame
        /// XAML string triggers.
        /// </summary>
        private string _automationName = string.Empty;

        public TotpRowViewModel(TOTPItem item, TotpRowPresentation presentation)
        {
            ArgumentNullException.ThrowIfNull(item);
            Item = item;
            _presentation = presentation;

            // A null result means the algorithm was not recognised. The default algorithm then
            // fills the parameters, but the row is marked invalid.
            TotpAlgorithm? algorithm = TotpParameterRules.ParseAlgorithm(item.Algorithm);
            // A digit count of 0 takes the default; any other value is kept and later checked by
            // IsAllowedDigits. A period of 0 or less also takes the default.
            int digits = item.Digits != 0
                ? (int)item.Digits
                : TotpParameters.Default.Digits;
            int period = item.Period > 0
                ? (int)item.Period
                : TotpParameters.Default.Period;
            _parameters = new TotpParameters(
                algorithm ?? TotpParameters.Default.Algorithm, digits, period);

            // The key is valid only if the normalized secret decodes, the algorithm is recognised,
            // and the digit count is allowed.
            bool decoded = TotpSecret.TryDecode(
                TotpSecret.Normalize(item.Secret), out System.Byte[] key);
            IsKeyValid = decoded && algorithm != null
                && TotpParameterRules.IsAllowedDigits(digits);
            _key = IsKeyValid ? key : null;

            // Invalid rows show fixed text and skip computing. The screen name is built here
            // because the IsRevealed setter never runs for them on construction.
            if (!IsKeyValid)
            {
                _codeText = Resources.AppResource.TotpInvalidKeyRow;
                RefreshAutomationName();
                return;
            }

            // Valid rows are brought up to date against the corrected clock right away, before the
            // first tick.
            Update(TotpClock.Current.CorrectedUtcNow);
        }

        public TOTPItem Item { get; }
        public string Guid => Item.GUID;
        public string Issuer => Item.Issuer ?? string.Empty;
        public string Account => Item.Text ?? string.Empty;
        public bool HasAccount => !string.IsNullOrEmpty(Account);
        public string TypeItem => Item.TypeItem;
        public TotpParameters Parameters => _parameters;
        public bool IsKeyValid { get; }

        public string CodeText
        {
            get => _codeText;
            private set => SetField(ref _codeText, value);
        }

        public int SecondsLeft
        {
            get => _secondsLeft;
            private set
            {
                // SecondsText derives from SecondsLeft, so it is notified only when the number
                // actually changes.
                if (SetField(ref _secondsLeft, value))
                    OnPropertyChanged(nameof(SecondsText));
            }
        }

        public string SecondsText => SecondsLeft.ToString(CultureInfo.CurrentCulture);

        public double Fraction
        {
            get => _fraction;
            private set => SetField(ref _fraction, value);
        }

        public bool IsWarning
        {
            get => _isWarning;
            private set => SetField(ref _isWarning, value);
        }

        public string NextCodeText
        {
            get
            {
                if (!IsKeyValid)
                    return string.Empty;
                // The next code is computed for the following counter and cached. For example,
                // counter 100 computes the code for 101 once.
                _nextCode ??= Compute(_counter + 1);
                return string.Format(CultureInfo.CurrentCulture,
                    Resources.AppResource.TotpNextCode,
                    TotpCodeFormatter.Group(_nextCode));
            }
        }

        public bool IsRevealed
        {
            get => _isRevealed;
            private set
            {
                // Dependent visibility flags and the screen name are refreshed only on a real
                // change of the reveal state.
                if (SetField(ref _isRevealed, value))
                {
                    OnPropertyChanged(nameof(IsCodeShown));
                    OnPropertyChanged(nameof(IsCodeHidden));
                    OnPropertyChanged(nameof(IsTimerShown));
                    OnPropertyChanged(nameof(IsCopyButtonShown));
                    RefreshAutomationName();
                }
            }
        }

        /// <summary>Drives <c>row.reveal</c>; invalid-key rows always show code line.</summary>
        public bool IsCodeShown => !IsKeyValid || _isRevealed;

        /// <summary>Drives <c>row.collapsed</c>; invalid-key rows use grammar without hidden mask.</summary>
        public bool IsCodeHidden => !IsCodeShown;

        public bool IsTimerShown => IsKeyValid && _isRevealed;

        /// <summary>When <see cref="TotpRowPresentation.ShowCopyButton"/> is false (five+), never visible.</summary>
        public bool IsCopyButtonShown => _presentation.ShowCopyButton && IsCodeShown;

        /// <summary>
        /// A deadline of long.MaxValue means RestoreRevealFrom always carries an expanded row
        /// across reloads.
        /// </summary>
        public void Expand()
        {
            _revealUntilCounter = long.MaxValue;
            IsRevealed = true;
        }

        public void Hide() => IsRevealed = false;

        public void RestoreRevealFrom(TotpRowViewModel previous)
        {
            ArgumentNullException.ThrowIfNull(previous);
            // Restores only when the old row was revealed and this row's key is valid. If the old
            // deadline was 500 and the counter is now 501, the row stays hidden.
            if (!previous._isRevealed || !IsKeyValid)
                return;
            if (_counter > previous._revealUntilCounter)
                return;
            _revealUntilCounter = previous._revealUntilCounter;
            IsRevealed = true;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetField(ref _isSelected, value))
                {
                    OnPropertyChanged(nameof(IsMenuRevealed));
                    OnPropertyChanged(nameof(IsOutlined));
                }
            }
        }

        public bool IsPointerOver
        {
            get => _isPointerOver;
            set
            {
                if (SetField(ref _isPointerOver, value))
                    OnPropertyChanged(nameof(IsMenuRevealed));
            }
        }

        public bool HasFocus
        {
            get => _hasFocus;
            set
            {
                if (SetField(ref _hasFocus, value))
                {
                    OnPropertyChanged(nameof(IsMenuRevealed));
                    OnPropertyChanged(nameof(IsOutlined));
                }
            }
        }

        public bool IsOutlined => _isSelected || _hasFocus;

        public bool IsMenuOpen
        {
            get => _isMenuOpen;
            set
            {
                if (SetField(ref _isMenuOpen, value))
                    OnPropertyChanged(nameof(IsMenuRevealed));
            }
        }

        /// <summary>
        /// Shown only when the presentation allows a menu button and the row is hovered, focused,
        /// selected, or has its menu open.
        /// </summary>
        public bool IsMenuRevealed =>
            _presentation.ShowRowMenuButton &&
            (_isPointerOver || _hasFocus || _isSelected || _isMenuOpen);

        /// <summary>
        /// The row's composed screen name, ready for
        /// SemanticProperties.Description.
        /// </summary>
        public string AutomationName
        {
            get => _automationName;
            private set => SetField(ref _automationName, value);
        }

        public string CopyButtonName => string.Format(CultureInfo.CurrentCulture,
            Resources.AppResource.TotpCopyCodeName, Issuer);

        public TotpRowPresentation Presentation
        {
            get => _presentation;
            set
            {
                if (_presentation == value)
                    return;
                _presentation = value;
                // Any presentation change collapses the row; the IsRevealed setter notifies the
                // code, timer, and copy flags when the reveal state actually changes.
                IsRevealed = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowCopyButton));
                OnPropertyChanged(nameof(ShowMenuColumn));
                OnPropertyChanged(nameof(IsMenuRevealed));
                OnPropertyChanged(nameof(IsCopyButtonShown));
            }
        }

        public bool ShowCopyButton => _presentation.ShowCopyButton;

        public bool ShowMenuColumn => _presentation.ShowRowMenuButton;

        public string Compute(long counter)
        {
            // Invalid rows have no key; NextCodeText checks IsKeyValid first, so it never reaches
            // this throw.
            if (_key == null)
                throw new InvalidOperationException("Ключ аккаунта неверный — код не вычисляется.");
            return TotpCodeCalculator.Compute(_key, _parameters, counter);
        }

        /// <summary>
        /// Composes <see cref="AutomationName"/> on the reveal/timer state
        /// machine — the four state permutations compose in code,
        /// never in a XAML string trigger evaluated every frame.
        /// </summary>
        private void RefreshAutomationName()
        {
            // Rows whose tap expands and then copies announce an expanded or collapsed state;
            // other tap actions use the name that carries the code.
            AutomationName = _presentation.TapAction != TotpRowTapAction.ExpandThenCopy
                ? BuildRowName()
                : BuildCollapsibleName();
        }

        private string BuildRowName()
        {
            if (!IsKeyValid)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    Resources.AppResource.TotpRowNameCollapsed,
                    Issuer, Account, Resources.AppResource.TotpInvalidKeyRow);
            }

            // A hidden valid row reads "Issuer, Account", or just the issuer when the account text
            // is empty.
            if (!IsCodeShown)
            {
                string collapsedName = HasAccount
                    ? Issuer + ", " + Account
                    : Issuer;
                return collapsedName;
            }

            // The shown-code name includes the current code and seconds left from the row's
            // fields.
            return string.Format(CultureInfo.CurrentCulture,
                Resources.AppResource.TotpRowName,
                Issuer, Account, _code, _secondsLeft);
        }

        private string BuildCollapsibleName()
        {
            string state = _isRevealed
                ? Resources.AppResource.StateExpanded
                : Resources.AppResource.StateCollapsed;
            return string.Format(CultureInfo.CurrentCulture,
                Resources.AppResource.TotpRowNameCollapsed,
                Issuer, Account, state);
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the default comparer and returns false without notifying; setters rely on the
            // return value to notify dependent properties only on change.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
