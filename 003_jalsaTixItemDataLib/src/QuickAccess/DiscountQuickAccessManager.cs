/*
 * Keeps an encrypted mirror of discount cards on disk, next to a JSON state file that records
 * consent, the wrapped mirror key and the fingerprint last verified against the vault. EnableAsync
 * builds the mirror from the vault using the unlock context's DEK and a fresh random 32-byte key
 * wrapped by the key store. RefreshCoreAsync compares a vault fingerprint with the cached or
 * mirrored one, then either records a verification or rebuilds. DisableAsync, CleanupIfDisabled
 * and the enable rollback delete the mirror, state, temp files and key. EnableAsync, DisableAsync
 * and refreshes run one at a time through _gate, and RequestRefresh debounces event-driven
 * refreshes under a separate lock. LoadForDisplayAsync reads either the legacy vault or the mirror
 * without taking the gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Vault;

namespace jalsaTix.ItemDataLib.QuickAccess
{
    /// <summary>
    /// Оркестратор шифрованного кэша скидочных карт.
    /// </summary>
    public sealed class DiscountQuickAccessManager : IVaultConversionObserver
    {
        /// <summary>
        /// Both files live in the quick-access directory; the cleanup helpers also delete leftovers
        /// named after them with the pattern name + ".*.tmp".
        /// </summary>
        public const string MirrorFileName = "jalsatix.dcq.mirror";
        public const string StateFileName = "jalsatix.dcq.state";
        /// <summary>
        /// Used only as the fallback consent text version when a rebuild finds no readable state.
        /// </summary>
        public const int CurrentConsentTextVersion = 1;
        /// <summary>
        /// Successive RequestRefresh calls closer together than this are merged into one refresh.
        /// </summary>
        public static readonly TimeSpan DefaultRefreshDebounce = TimeSpan.FromMilliseconds(750);

        /// <summary>
        /// The V4 file decides whether the vault counts as the V2 kind and supplies the header,
        /// including VaultId, for every mirror operation.
        /// </summary>
        private const string V4VaultFileName = "jalsatix4.talvetec";
        /// <summary>
        /// The V1 file marks a legacy vault, and LoadForDisplayAsync reads it directly for the
        /// legacy source.
        /// </summary>
        private const string V1VaultFileName = "jalsatix.talvetec";
        /// <summary>
        /// Only its presence matters, as a second marker of a legacy vault.
        /// </summary>
        private const string V2VaultFileName = "jalsatix2.talvetec";
        /// <summary>
        /// The V5 file is read with the DEK to produce both the fingerprint and the card snapshot.
        /// </summary>
        private const string V5VaultFileName = "jalsatix5.talvetec";

        private readonly string _vaultDirectory;
        private readonly string _quickAccessDirectory;
        private readonly UnlockContext _unlockContext;
        private readonly IQuickAccessKeyStore _keyStore;
        private readonly KdfOptions? _kdfOptions;
        private readonly TimeSpan _refreshDebounce;
        private readonly DiscountQuickAccessTestHooks? _testHooks;
        /// <summary>
        /// One permit, so EnableAsync, DisableAsync and RefreshCoreAsync never run at the same
        /// time; LoadForDisplayAsync, MigrateLegacyConsent and direct CleanupIfDisabled calls do
        /// not take it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _debounceCts and _pendingRefreshTask, which RequestRefresh, WhenRefreshIdleAsync
        /// and CancelPendingRefresh all touch.
        /// </summary>
        private readonly object _debounceLock = new object();
        private CancellationTokenSource? _debounceCts;
        private Task _pendingRefreshTask = Task.CompletedTask;
        /// <summary>
        /// Held only in memory: set after a successful build or verification and cleared by
        /// DisableAsync, so a new instance starts with null and its first IfStale refresh cannot
        /// take the fingerprint shortcut by matching a stored value.
        /// </summary>
        private string? _cachedFingerprint;

        /// <summary>
        /// Public entry point; it forwards to the internal constructor with no test hooks.
        /// </summary>
        public DiscountQuickAccessManager(
            string vaultDirectory,
            string quickAccessDirectory,
            UnlockContext unlockContext,
            IQuickAccessKeyStore keyStore,
            KdfOptions? kdfOptions = null,
            TimeSpan? refreshDebounce = null)
            : this(vaultDirectory, quickAccessDirectory, unlockContext, keyStore, kdfOptions, refreshDebounce, testHooks: null)
        {
        }

        internal DiscountQuickAccessManager(
            string vaultDirectory,
            string quickAccessDirectory,
            UnlockContext unlockContext,
            IQuickAccessKeyStore keyStore,
            KdfOptions? kdfOptions,
            TimeSpan? refreshDebounce,
            DiscountQuickAccessTestHooks? testHooks)
        {
            // Each of the four dependencies is mandatory; kdfOptions may stay null because every
            // header read falls back to KdfOptions.Vault.
            _vaultDirectory = vaultDirectory ?? throw new ArgumentNullException(nameof(vaultDirectory));
            _quickAccessDirectory = quickAccessDirectory ?? throw new ArgumentNullException(nameof(quickAccessDirectory));
            _unlockContext = unlockContext ?? throw new ArgumentNullException(nameof(unlockContext));
            _keyStore = keyStore ?? throw new ArgumentNullException(nameof(keyStore));
            _kdfOptions = kdfOptions;
            // A null debounce means DefaultRefreshDebounce (750 ms).
            _refreshDebounce = refreshDebounce ?? DefaultRefreshDebounce;
            _testHooks = testHooks;
        }

        /// <summary>Поддерживается ли DCQ на текущей платформе.</summary>
        public bool IsSupported => _keyStore.IsSupported;

        /// <summary>Сколько раз зеркало было собрано (для тестов IfStale).</summary>
        internal int MirrorBuildCount { get; private set; }

        private string StatePath => Path.Combine(_quickAccessDirectory, StateFileName);

        private string MirrorPath => Path.Combine(_quickAccessDirectory, MirrorFileName);

        /// <summary>
        /// Any value other than User maps to "migrated_v1", which is the only other source string
        /// the lenient state reader accepts.
        /// </summary>
        private static string ToSourceString(DiscountConsentSource source) => source == DiscountConsentSource.User ? "user" : "migrated_v1";

        /// <summary>Тип активного хранилища. v4 > v1 > v2.</summary>
        public DiscountQuickAccessVaultKind GetVaultKind()
        {
            // The V4 file is checked first, so it wins even when legacy files also exist: a
            // directory holding both jalsatix4.talvetec and jalsatix.talvetec reports V2.
            if (File.Exists(Path.Combine(_vaultDirectory, V4VaultFileName)))
            {
                return DiscountQuickAccessVaultKind.V2;
            }

            // Either legacy file alone is enough for LegacyV1.
            if (File.Exists(Path.Combine(_vaultDirectory, V1VaultFileName))
                || File.Exists(Path.Combine(_vaultDirectory, V2VaultFileName)))
            {
                return DiscountQuickAccessVaultKind.LegacyV1;
            }

            // No known vault file: EnableAsync answers NoVault.
            return DiscountQuickAccessVaultKind.None;
        }

        /// <summary>
        /// Returns true only with a non-null state. A cleanly read state is taken first; otherwise
        /// an InvalidValue state is re-parsed leniently so that enabled revert records still count
        /// as on.
        /// </summary>
        private bool TryGetState(out DiscountQuickAccessState? state)
        {
            // Success needs both a true result and error None; any other error, such as a missing
            // file, goes no further unless it is InvalidValue.
            if (DiscountQuickAccessStateStore.TryRead(StatePath, out state, out var error) && error == DiscountQuickAccessStateError.None)
            {
                return true;
            }

            // revert-записи: ConsentTextVersion=0 / source=migrated_v1 —
            // валидный состав, но строгий parser её отбрасывает (InvalidValue).
            if (error == DiscountQuickAccessStateError.InvalidValue && File.Exists(StatePath))
            {
                // Any exception here, such as malformed JSON or GetInt32/GetBoolean on a wrong
                // value kind, lands in the empty catch and the state counts as absent.
                try
                {
                    byte[] bytes = File.ReadAllBytes(StatePath);
                    // Files over 4096 bytes are rejected without being parsed.
                    if (bytes.Length <= 4096)
                    {
                        using JsonDocument document = JsonDocument.Parse(bytes);
                        JsonElement root = document.RootElement;
                        // FormatVersion must be 1 and Enabled must be true, so a disabled record
                        // never comes back through this lenient path.
                        if (root.ValueKind == JsonValueKind.Object
                            && root.TryGetProperty("FormatVersion", out JsonElement fmt) && fmt.GetInt32() == 1
                            && root.TryGetProperty("Enabled", out JsonElement enabled) && enabled.GetBoolean()
                            && root.TryGetProperty("ConsentSource", out JsonElement source)
                            && root.TryGetProperty("ConsentTextVersion", out JsonElement textVersion)
                            && root.TryGetProperty("ConsentAtUtc", out JsonElement consentAt)
                            && consentAt.TryGetDateTime(out DateTime consentAtUtc))
                        {
                            // A JSON null source becomes the empty string, which matches neither
                            // allowed pair.
                            string sourceString = source.GetString() ?? string.Empty;
                            int textVersionValue = textVersion.GetInt32();
                            // Only two pairs pass: "user" with version 1 or higher, and
                            // "migrated_v1" with exactly 0. For example, "user"/0 and
                            // "migrated_v1"/1 are both rejected.
                            bool validPair = (sourceString == "user" && textVersionValue >= 1)
                                             || (sourceString == "migrated_v1" && textVersionValue == 0);
                            if (validPair)
                            {
                                string? wrappedKeyValue = null;
                                // The wrapped key is copied only when it is a JSON string;
                                // otherwise it stays null, and the rebuild in RefreshCoreAsync
                                // then creates a fresh key.
                                if (root.TryGetProperty("WrappedMirrorKey", out JsonElement wrappedKey) && wrappedKey.ValueKind == JsonValueKind.String)
                                {
                                    wrappedKeyValue = wrappedKey.GetString();
                                }

                                // The LastVerified fields are not carried over from the file, so
                                // this record never matches the mirror's fingerprint in
                                // ComputeUpdatedAtUtc.
                                state = new DiscountQuickAccessState
                                {
                                    FormatVersion = 1,
                                    Enabled = true,
                                    ConsentAtUtc = consentAtUtc,
                                    ConsentTextVersion = textVersionValue,
                                    ConsentSource = sourceString,
                                    WrappedMirrorKey = wrappedKeyValue
                                };
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    // не revert — оставляем disabled.
                }
            }

            state = null;
            return false;
        }

        /// <summary>Состояние кэша; null, если отсутствует или битое.</summary>
        public DiscountQuickAccessState? ReadState()
        {
            // Null covers every case TryGetState rejects: missing, unreadable, I/O error, or an
            // invalid record that is not an acceptable revert record.
            return TryGetState(out DiscountQuickAccessState? state) ? state : null;
        }

        /// <summary>Пользователь включил быстрый доступ и есть полный состав DCQ.</summary>
        public bool IsFeatureEnabled()
        {
            // Fails when the platform key store is unsupported, regardless of what the state file
            // says.
            if (!IsSupported || !TryGetState(out DiscountQuickAccessState? state) || state == null)
            {
                return false;
            }

            // Enabled alone is not enough: the consent time, text version and a non-empty source
            // must all be present, so a document such as the minimal disabled one written by
            // DisableAsync never counts as on.
            return state.Enabled
                   && state.ConsentAtUtc.HasValue
                   && state.ConsentTextVersion.HasValue
                   && !string.IsNullOrEmpty(state.ConsentSource);
        }

        /// <summary>
        /// Одноразовая миграция согласия v1: true → записано состояние
        /// с Enabled=true и source=migrated_v1.
        /// </summary>
        public bool MigrateLegacyConsent(bool legacyFlagEnabled)
        {
            // A false legacy flag changes nothing on disk.
            if (!legacyFlagEnabled)
            {
                return false;
            }

            // Any state the strict reader accepts, enabled or disabled, blocks migration. A
            // missing file, or one the strict reader rejects, including a revert record, is
            // written over, and ConsentAtUtc changes to now.
            if (DiscountQuickAccessStateStore.TryRead(StatePath, out DiscountQuickAccessState? existing, out DiscountQuickAccessStateError error)
                && error == DiscountQuickAccessStateError.None && existing != null)
            {
                return false;
            }

            // v3 revert-состояние: Enabled=true с полным составом v1-уровня — без ключа и зеркала;
            // enable / refresh доводят до полного состава.
            var state = new DiscountQuickAccessState
            {
                FormatVersion = 1,
                Enabled = true,
                ConsentAtUtc = DateTime.UtcNow,
                ConsentTextVersion = 0,
                ConsentSource = ToSourceString(DiscountConsentSource.MigratedFromV1),
                WrappedMirrorKey = null,
                LastVerifiedAtUtc = null,
                LastVerifiedFingerprint = null
            };
            // Test hook that runs just before each state write, so tests can act at that point.
            if (_testHooks?.BeforeStateWrite != null)
            {
                _testHooks.BeforeStateWrite();
            }

            // Only the state file is written here; the key and mirror are created later by
            // EnableAsync or by a refresh rebuild.
            DiscountQuickAccessStateStore.WriteAtomic(StatePath, state);
            return true;
        }

        /// <summary>
        /// Fail-closed-очистка кэша при выключенной фиче: кэш есть лишь при включённом consent.
        /// </summary>
        public void CleanupIfDisabled()
        {
            // The raw read result is used here, not TryGetState, so the I/O error case can be told
            // apart.
            bool stateReadable = DiscountQuickAccessStateStore.TryRead(StatePath, out DiscountQuickAccessState? state, out DiscountQuickAccessStateError error);
            // On an I/O error it cannot be told whether the feature is on, so nothing is deleted.
            if (!stateReadable && error == DiscountQuickAccessStateError.IoError)
            {
                return;
            }

            // Off means either an unreadable state for any reason other than I/O (missing, corrupt
            // or invalid, unless TryGetState accepts it as an enabled revert record), or a readable
            // state with Enabled=false.
            bool featureOff = !stateReadable && error != DiscountQuickAccessStateError.IoError && !TryGetState(out _)
                              || (stateReadable && state != null && !state.Enabled);
            if (!featureOff)
            {
                return;
            }

            // Checks for a mirror, a state file or temp files of either, so that a directory with
            // nothing in it returns early.
            bool hasMirror = File.Exists(MirrorPath);
            bool hasState = File.Exists(StatePath);
            bool hasOrphanTmp = Directory.Exists(_quickAccessDirectory)
                                && (Directory.EnumerateFiles(_quickAccessDirectory, MirrorFileName + ".*.tmp").Any()
                                    || Directory.EnumerateFiles(_quickAccessDirectory, StateFileName + ".*.tmp").Any());
            if (!hasMirror && !hasState && !hasOrphanTmp)
            {
                return;
            }

            // Deletes in this order: mirror files, state file, state temp files, then the key.
            DiscountCardMirrorFile.DeleteAll(_quickAccessDirectory);
            DiscountQuickAccessStateStore.TryDelete(StatePath);
            CleanupStateTmpFiles();
            // ключ удаляется только если он мог ещё использоваться (были зеркало/состояние).
            _keyStore.DeleteKey();
        }

        /// <summary>Явное включение (диалог).</summary>
        public Task<DiscountQuickAccessEnableResult> EnableAsync(DiscountConsentSource source, CancellationToken ct = default)
        {
            // The work runs on the thread pool. A token cancelled before start cancels the task,
            // and cancellation while waiting for the gate surfaces as OperationCanceledException.
            return Task.Run(async () =>
            {
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // The last point where cancellation is seen; later steps do not check ct.
                    ct.ThrowIfCancellationRequested();
                    if (!IsSupported)
                    {
                        return DiscountQuickAccessEnableResult.NotSupported;
                    }

                    // NotSupported and NoVault return before anything is deleted.
                    DiscountQuickAccessVaultKind kind = GetVaultKind();
                    if (kind == DiscountQuickAccessVaultKind.None)
                    {
                        return DiscountQuickAccessEnableResult.NoVault;
                    }

                    // отменить отложенный refresh до удаления.
                    CancelPendingRefresh();

                    // чисто: зеркало, ключ, state — затем build.
                    DiscountCardMirrorFile.DeleteAll(_quickAccessDirectory);
                    // Only state temp files go here; the state file itself is left until it is
                    // replaced by WriteAtomic or removed by a rollback.
                    CleanupStateTmpFiles();
                    // Once the key is gone, any wrapped key still in the old state file can no
                    // longer be used.
                    _keyStore.DeleteKey();

                    // User maps to 1 and any other source to 0, matching the two pairs the lenient
                    // reader in TryGetState accepts.
                    int textVersion = source == DiscountConsentSource.User ? 1 : 0;
                    string sourceString = ToSourceString(source);

                    // A legacy vault needs no DEK, so this path succeeds even while the vault is
                    // locked and writes only the consent record.
                    if (kind == DiscountQuickAccessVaultKind.LegacyV1)
                    {
                        // v3 revert-состояние v1-уровня: без зеркала/ключа.
                        var revert = new DiscountQuickAccessState
                        {
                            FormatVersion = 1,
                            Enabled = true,
                            ConsentAtUtc = DateTime.UtcNow,
                            ConsentTextVersion = textVersion,
                            ConsentSource = sourceString,
                            WrappedMirrorKey = null,
                            LastVerifiedAtUtc = null,
                            LastVerifiedFingerprint = null
                        };
                        // Same hook point as the other state writes.
                        if (_testHooks?.BeforeStateWrite != null)
                        {
                            _testHooks.BeforeStateWrite();
                        }

                        // A write failure here is not caught in this block and escapes the task.
                        DiscountQuickAccessStateStore.WriteAtomic(StatePath, revert);
                        return DiscountQuickAccessEnableResult.Enabled;
                    }

                    // Locked vault: the mirror files and the key are already deleted, but the
                    // state file is left as it was and no rollback runs.
                    byte[]? dek = _unlockContext.GetDekCopy();
                    if (dek == null)
                    {
                        return DiscountQuickAccessEnableResult.VaultLocked;
                    }

                    byte[]? mirrorKey = null;
                    try
                    {
                        // The header comes from the V4 file, checked against the Argon2 policy of
                        // the given options or of KdfOptions.Vault; if it cannot be read,
                        // everything is rolled back.
                        string vaultPath = Path.Combine(_vaultDirectory, V4VaultFileName);
                        Argon2ParameterPolicy policy = (_kdfOptions ?? KdfOptions.Vault).Policy;
                        if (!VaultHeaderCodec.TryReadFile(vaultPath, out VaultHeader header, out _, policy))
                        {
                            RollbackEnableFailed();
                            return DiscountQuickAccessEnableResult.BuildFailed;
                        }

                        // A new random 32-byte key from the system CSPRNG; only its wrapped form
                        // is ever stored in the state file.
                        mirrorKey = RandomNumberGenerator.GetBytes(32);
                        byte[] wrapped = _keyStore.Wrap(mirrorKey);
                        // The reader gets the per-row test hook, if one is set.
                        var reader = new DiscountCardVaultReader(_testHooks?.AfterVaultRowRead);
                        string dcqPath = Path.Combine(_vaultDirectory, V5VaultFileName);
                        // The snapshot is read from the V5 file with the DEK and tied to the
                        // header's VaultId; its fingerprint and build time go into the state.
                        DiscountCardMirrorSnapshot snapshot = reader.ReadSnapshot(dcqPath, dek, header.VaultId);
                        // The mirror is written under the new key before any state exists, so an
                        // enabled state with a key only appears after the build has finished.
                        DiscountCardMirrorFile.Build(MirrorPath, mirrorKey, snapshot, _testHooks?.AfterMirrorRowInserted);

                        // Recording the snapshot's build time and fingerprint lets refresh and
                        // display compare against them later.
                        var state = new DiscountQuickAccessState
                        {
                            FormatVersion = 1,
                            Enabled = true,
                            ConsentAtUtc = DateTime.UtcNow,
                            ConsentTextVersion = textVersion,
                            ConsentSource = sourceString,
                            WrappedMirrorKey = Convert.ToBase64String(wrapped),
                            LastVerifiedAtUtc = snapshot.BuiltAtUtc,
                            LastVerifiedFingerprint = snapshot.SourceFingerprint
                        };
                        if (_testHooks?.BeforeStateWrite != null)
                        {
                            _testHooks.BeforeStateWrite();
                        }

                        // The state is written last; any earlier exception leads to
                        // RollbackEnableFailed instead.
                        DiscountQuickAccessStateStore.WriteAtomic(StatePath, state);
                        // Lets the next IfStale refresh return UpToDate without reading the
                        // mirror, provided the vault fingerprint has not changed.
                        _cachedFingerprint = snapshot.SourceFingerprint;
                        // Counts successful builds, for tests.
                        MirrorBuildCount++;
                        return DiscountQuickAccessEnableResult.Enabled;
                    }
                    catch (Exception)
                    {
                        // Any exception leaves the feature fully off, with the state deleted, even
                        // if an enabled state existed before.
                        RollbackEnableFailed();
                        return DiscountQuickAccessEnableResult.BuildFailed;
                    }
                    finally
                    {
                        // ключевой материал обнуляется в памяти.
                        if (dek != null)
                        {
                            // Key material is cleared on every exit from the try: success, return
                            // or exception.
                            Array.Clear(dek, 0, dek.Length);
                        }

                        if (mirrorKey != null)
                        {
                            Array.Clear(mirrorKey, 0, mirrorKey.Length);
                        }
                    }
                }
                finally
                {
                    // Released on every path, including the early returns above.
                    _gate.Release();
                }
            }, ct);
        }

        /// <summary>
        /// Leaves no mirror, state, temp state file or key behind, so after a failed enable
        /// CleanupIfDisabled and IsFeatureEnabled both see the feature as off.
        /// </summary>
        private void RollbackEnableFailed()
        {
            DiscountCardMirrorFile.DeleteAll(_quickAccessDirectory);
            DiscountQuickAccessStateStore.TryDelete(StatePath);
            CleanupStateTmpFiles();
            _keyStore.DeleteKey();
        }

        /// <summary>Явное выключение; идемпотентно.</summary>
        public async Task DisableAsync(CancellationToken ct = default)
        {
            // Unlike EnableAsync, the caller's thread starts this directly, and ct applies only to
            // waiting for the gate.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Cancelling first stops a debounced refresh that is waiting; otherwise it could
                // rebuild the mirror once this method releases the gate.
                CancelPendingRefresh();

                DiscountCardMirrorFile.DeleteAll(_quickAccessDirectory);
                // The result tells whether the file was removed, which decides whether the
                // fallback below is needed.
                bool stateDeleted = DiscountQuickAccessStateStore.TryDelete(StatePath);
                CleanupStateTmpFiles();
                // The Enabled=false document fails IsFeatureEnabled and the lenient path in
                // TryGetState, so the feature reads as off even though the file is still there; a
                // failed overwrite is ignored.
                if (!stateDeleted && File.Exists(StatePath))
                {
                    // файл не удалился — перезаписать его disabled-документом.
                    var disabled = new DiscountQuickAccessState { FormatVersion = 1, Enabled = false };
                    try
                    {
                        DiscountQuickAccessStateStore.WriteAtomic(StatePath, disabled);
                    }
                    catch
                    {
                    }
                }

                // The key is deleted whatever happened to the state file, and clearing the cached
                // fingerprint stops a later IfStale refresh from taking the shortcut.
                _keyStore.DeleteKey();
                _cachedFingerprint = null;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Refresh по событиям: debounce-объединение.</summary>
        public void RequestRefresh(DiscountMirrorRefreshReason reason)
        {
            // Each call cancels and disposes the previous token source and restarts the timer, so
            // only the last call in a burst runs. With 750 ms and calls at 0, 300 and 600 ms, one
            // refresh starts at about 1350 ms.
            CancellationTokenSource cts;
            lock (_debounceLock)
            {
                _debounceCts?.Cancel();
                _debounceCts?.Dispose();
                _debounceCts = new CancellationTokenSource();
                cts = _debounceCts;

                // The newest task is stored so that WhenRefreshIdleAsync awaits the latest
                // request.
                _pendingRefreshTask = Task.Run(async () =>
                {
                    try
                    {
                        // Cancellation during the delay, from a newer request or
                        // CancelPendingRefresh, just ends this task.
                        await Task.Delay(_refreshDebounce, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // IfStale keeps an unchanged vault cheap. The same token is passed on, so a
                    // newer request can also cancel this refresh while it waits for the gate.
                    await RefreshAsync(DiscountMirrorRefreshMode.IfStale, reason, cts.Token).ConfigureAwait(false);
                });
            }
        }

        /// <summary>Ждать окончания debounced-refresh (для тестов).</summary>
        public async Task WhenRefreshIdleAsync()
        {
            // Only the task that is current at call time is awaited; a request made after this
            // line is not waited for.
            Task pending;
            lock (_debounceLock)
            {
                pending = _pendingRefreshTask;
            }

            try
            {
                // A refresh cancelled while waiting for the gate counts as idle; other exceptions
                // reach the caller.
                await pending.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Afterwards WhenRefreshIdleAsync returns at once, even if the cancelled task is still
        /// running.
        /// </summary>
        private void CancelPendingRefresh()
        {
            lock (_debounceLock)
            {
                _debounceCts?.Cancel();
                _debounceCts?.Dispose();
                _debounceCts = null;
                _pendingRefreshTask = Task.CompletedTask;
            }
        }

        /// <summary>
        /// Uses the session's unlock context for the DEK.
        /// </summary>
        public Task<DiscountMirrorRefreshOutcome> RefreshAsync(
            DiscountMirrorRefreshMode mode,
            DiscountMirrorRefreshReason reason,
            CancellationToken ct = default)
        {
            return RefreshCoreAsync(mode, reason, _unlockContext, ct);
        }

        /// <summary>
        /// Источник DEK конкретной операции: refresh после конвертации
        /// использует только что отпертый контекст, а не контекст открытой сессии.
        /// </summary>
        private async Task<DiscountMirrorRefreshOutcome> RefreshCoreAsync(
            DiscountMirrorRefreshMode mode,
            DiscountMirrorRefreshReason reason,
            UnlockContext dekSource,
            CancellationToken ct = default)
        {
            // Cancellation while waiting for the gate throws to the caller instead of returning an
            // outcome.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                // The checks run in this order: support, consent, vault kind, lock. Each returns a
                // Skipped outcome without touching the key store.
                if (!IsSupported)
                {
                    return DiscountMirrorRefreshOutcome.SkippedNotSupported;
                }

                // IsFeatureEnabled accepts revert records, so a migrated consent without a key
                // still goes on to build a mirror.
                if (!IsFeatureEnabled())
                {
                    // Runs inside the gate, so the fail-closed cleanup cannot overlap an enable or
                    // disable.
                    CleanupIfDisabled();
                    return DiscountMirrorRefreshOutcome.SkippedDisabled;
                }

                // A legacy vault never gets a mirror; its revert state stays without a key.
                if (GetVaultKind() != DiscountQuickAccessVaultKind.V2)
                {
                    return DiscountMirrorRefreshOutcome.SkippedNotV2;
                }

                // The DEK comes from dekSource, which is the freshly unlocked context during a
                // conversion.
                byte[]? dek = dekSource.GetDekCopy();
                if (dek == null)
                {
                    return DiscountMirrorRefreshOutcome.SkippedLocked;
                }

                byte[]? mirrorKey = null;
                try
                {
                    // An unreadable header returns FailedHeaderUnreadable without changing
                    // anything on disk.
                    string vaultPath = Path.Combine(_vaultDirectory, V4VaultFileName);
                    Argon2ParameterPolicy policy = (_kdfOptions ?? KdfOptions.Vault).Policy;
                    if (!VaultHeaderCodec.TryReadFile(vaultPath, out VaultHeader header, out _, policy))
                    {
                        return DiscountMirrorRefreshOutcome.FailedHeaderUnreadable;
                    }

                    string dcqPath = Path.Combine(_vaultDirectory, V5VaultFileName);
                    var reader = new DiscountCardVaultReader(_testHooks?.AfterVaultRowRead);
                    // The fingerprint is computed on each run and compared with the in-memory
                    // cache and the mirror's meta row.
                    string newFingerprint = reader.ReadFingerprint(dcqPath, dek);
                    // This may be a revert record with no wrapped key.
                    DiscountQuickAccessState? state = ReadState();

                    if (state != null && !string.IsNullOrEmpty(state.WrappedMirrorKey))
                    {
                        try
                        {
                            // Bad base64, a throwing Unwrap or a null result all leave mirrorKey
                            // null, which later forces a rebuild with a fresh key.
                            byte[] wrapped = Convert.FromBase64String(state.WrappedMirrorKey!);
                            mirrorKey = _keyStore.Unwrap(wrapped);
                        }
                        catch
                        {
                            mirrorKey = null;
                        }
                    }

                    // IfStale без изменений + зеркало существует → UpToDate без записей.
                    if (mode == DiscountMirrorRefreshMode.IfStale
                        && newFingerprint == _cachedFingerprint
                        && File.Exists(MirrorPath))
                    {
                        // Nothing is read or written on this path; the unwrapped key is still
                        // cleared in the finally.
                        return DiscountMirrorRefreshOutcome.UpToDate;
                    }

                    // с ключом и зеркалом — проверить состав перед пересборкой.
                    if (mode != DiscountMirrorRefreshMode.ForceRebuild && mirrorKey != null && File.Exists(MirrorPath))
                    {
                        // ForceRebuild skips this check. IfStale reads the full mirror and so
                        // checks its rows, while any other mode reads only the meta row.
                        DiscountCardMirrorReadResult read = DiscountCardMirrorFile.Read(MirrorPath, mirrorKey, header.VaultId, metaOnly: mode != DiscountMirrorRefreshMode.IfStale);
                        // mirrorKey can only be non-null when it was unwrapped from state, so
                        // state! cannot be null here.
                        if (read.Reason == DiscountMirrorInvalidReason.None
                            && read.Meta != null
                            && read.Meta.SourceFingerprint == newFingerprint)
                        {
                            // Only the LastVerified fields change; the wrapped key string is
                            // copied as it is.
                            var okState = new DiscountQuickAccessState
                            {
                                FormatVersion = state!.FormatVersion,
                                Enabled = state.Enabled,
                                ConsentAtUtc = state.ConsentAtUtc,
                                ConsentTextVersion = state.ConsentTextVersion,
                                ConsentSource = state.ConsentSource,
                                WrappedMirrorKey = state.WrappedMirrorKey,
                                LastVerifiedAtUtc = DateTime.UtcNow,
                                LastVerifiedFingerprint = newFingerprint
                            };
                            // Recording the verification moves UpdatedAtUtc forward in
                            // ComputeUpdatedAtUtc without rebuilding the mirror.
                            DiscountQuickAccessStateStore.WriteAtomic(StatePath, okState);
                            _cachedFingerprint = newFingerprint;
                            return DiscountMirrorRefreshOutcome.UpToDate;
                        }
                    }

                    // Rebuild: ключ get-or-create.
                    bool freshKey = false;
                    // Set only when a fresh key is made; otherwise the existing wrapped string is
                    // kept.
                    byte[]? wrappedBytes = null;
                    // Without a usable key the old mirror is unreadable, so it and the stored key
                    // are removed before a new key is made. A revert record with no wrapped key,
                    // for example, ends in RebuiltWithNewKey.
                    if (mirrorKey == null)
                    {
                        DiscountCardMirrorFile.DeleteAll(_quickAccessDirectory);
                        _keyStore.DeleteKey();
                        mirrorKey = RandomNumberGenerator.GetBytes(32);
                        wrappedBytes = _keyStore.Wrap(mirrorKey);
                        freshKey = true;
                    }

                    // The snapshot is read separately from the earlier fingerprint, and the state
                    // records the snapshot's own fingerprint.
                    DiscountCardMirrorSnapshot snapshot = reader.ReadSnapshot(dcqPath, dek, header.VaultId);
                    // An existing key is reused when it could be unwrapped, so the rebuilt mirror
                    // stays readable with the wrapped key already stored.
                    DiscountCardMirrorFile.Build(MirrorPath, mirrorKey, snapshot, _testHooks?.AfterMirrorRowInserted);

                    // When the key is reused, the stored base64 string is written back unchanged
                    // rather than re-wrapped.
                    string wrappedToPersist = freshKey
                        ? Convert.ToBase64String(wrappedBytes!)
                        : state?.WrappedMirrorKey!; // побайтово неизменный блок (поправка 8.6).

                    // Consent fields are kept, so a migrated record stays "migrated_v1"/0. The
                    // defaults (now, CurrentConsentTextVersion and "user") apply only when no
                    // state could be read.
                    var stateModel = new DiscountQuickAccessState
                    {
                        FormatVersion = 1,
                        Enabled = true,
                        ConsentAtUtc = state?.ConsentAtUtc ?? DateTime.UtcNow,
                        ConsentTextVersion = state?.ConsentTextVersion ?? CurrentConsentTextVersion,
                        ConsentSource = state?.ConsentSource ?? ToSourceString(DiscountConsentSource.User),
                        WrappedMirrorKey = wrappedToPersist,
                        LastVerifiedAtUtc = snapshot.BuiltAtUtc,
                        LastVerifiedFingerprint = snapshot.SourceFingerprint
                    };
                    if (_testHooks?.BeforeStateWrite != null)
                    {
                        _testHooks.BeforeStateWrite();
                    }

                    DiscountQuickAccessStateStore.WriteAtomic(StatePath, stateModel);
                    _cachedFingerprint = snapshot.SourceFingerprint;
                    MirrorBuildCount++;
                    // The two outcomes tell the caller whether the mirror key was replaced.
                    return freshKey ? DiscountMirrorRefreshOutcome.RebuiltWithNewKey : DiscountMirrorRefreshOutcome.Rebuilt;
                }
                catch (Exception)
                {
                    // Only mirror temp files are removed; the existing mirror, state, key and
                    // cached fingerprint stay as they were.
                    CleanupMirrorTmpFiles();
                    return DiscountMirrorRefreshOutcome.Failed;
                }
                finally
                {
                    // Cleared on every exit, including the UpToDate returns.
                    if (dek != null)
                    {
                        Array.Clear(dek, 0, dek.Length);
                    }

                    if (mirrorKey != null)
                    {
                        Array.Clear(mirrorKey, 0, mirrorKey.Length);
                    }
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Best effort: errors while listing or deleting are swallowed, and one file that cannot be
        /// deleted does not stop the rest.
        /// </summary>
        private void CleanupMirrorTmpFiles()
        {
            try
            {
                if (Directory.Exists(_quickAccessDirectory))
                {
                    foreach (string tmp in Directory.EnumerateFiles(_quickAccessDirectory, MirrorFileName + ".*.tmp"))
                    {
                        try
                        {
                            File.Delete(tmp);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same best-effort sweep for state temp files, for example
        /// "jalsatix.dcq.state.&lt;anything&gt;.tmp".
        /// </summary>
        private void CleanupStateTmpFiles()
        {
            try
            {
                if (Directory.Exists(_quickAccessDirectory))
                {
                    foreach (string tmp in Directory.EnumerateFiles(_quickAccessDirectory, StateFileName + ".*.tmp"))
                    {
                        try
                        {
                            File.Delete(tmp);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller is blocked until the rebuild ends, including any wait for the gate.
        /// ForceRebuild skips both UpToDate checks but still needs support, consent and a V2 vault.
        /// </summary>
        public void OnConversionCompleted(UnlockContext unlockedContext)
        {
            try
            {
                // синхронная пересборка зеркала — контекстом только что отпертого хранилища,
                // не пользовательским контекстом сессии.
                RefreshCoreAsync(DiscountMirrorRefreshMode.ForceRebuild, DiscountMirrorRefreshReason.Conversion, unlockedContext).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        /// <summary>Чтение кэша для отображения.</summary>
        public Task<DiscountQuickAccessLoadResult> LoadForDisplayAsync(DiscountQuickAccessSource source, CancellationToken ct = default)
        {
            // Runs without _gate, so it can read while a refresh rewrites files; any exception
            // becomes Unavailable/ReadFailed.
            return Task.Run(() =>
            {
                try
                {
                    // The legacy source reads the V1 vault directly; the state file, consent and
                    // mirror key are not consulted.
                    if (source == DiscountQuickAccessSource.LegacyV1)
                    {
                        string legacyPath = Path.Combine(_vaultDirectory, V1VaultFileName);
                        try
                        {
                            var legacyReader = new DiscountCardVaultReader(null);
                            IReadOnlyList<DiscountCardMirrorCardRow> rows = legacyReader.ReadLegacyV1(legacyPath);
                            // Legacy results never carry UpdatedAtUtc.
                            if (rows.Count == 0)
                            {
                                return new DiscountQuickAccessLoadResult
                                {
                                    Status = DiscountMirrorLoadStatus.Empty,
                                    Reason = DiscountMirrorInvalidReason.None,
                                    Cards = Array.Empty<DiscountCard>(),
                                    UpdatedAtUtc = null
                                };
                            }

                            // The legacy rows go through the same mapper as mirror rows.
                            List<DiscountCard> legacyCards = rows.Select(DiscountCardMirrorMapper.ToDiscountCard).ToList();
                            return new DiscountQuickAccessLoadResult
                            {
                                Status = DiscountMirrorLoadStatus.Ready,
                                Reason = DiscountMirrorInvalidReason.None,
                                Cards = legacyCards,
                                UpdatedAtUtc = null
                            };
                        }
                        catch (Exception)
                        {
                            // Any failure reading the legacy file is reported as ReadFailed
                            // instead of the outer catch.
                            return new DiscountQuickAccessLoadResult
                            {
                                Status = DiscountMirrorLoadStatus.Unavailable,
                                Reason = DiscountMirrorInvalidReason.ReadFailed,
                                Cards = Array.Empty<DiscountCard>(),
                                UpdatedAtUtc = null
                            };
                        }
                    }

                    // Only a state the strict reader accepts counts here, so a record that only
                    // the lenient path in TryGetState takes shows as Disabled.
                    if (!DiscountQuickAccessStateStore.TryRead(StatePath, out DiscountQuickAccessState? state, out DiscountQuickAccessStateError stateError)
                        || stateError != DiscountQuickAccessStateError.None || state == null || !state.Enabled)
                    {
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.Disabled,
                            Reason = DiscountMirrorInvalidReason.FeatureDisabled,
                            Cards = Array.Empty<DiscountCard>(),
                            UpdatedAtUtc = null
                        };
                    }

                    // Consent is on but no mirror has been built yet, for example before the first
                    // refresh.
                    if (!File.Exists(MirrorPath))
                    {
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.NotReady,
                            Reason = DiscountMirrorInvalidReason.MirrorMissing,
                            Cards = Array.Empty<DiscountCard>(),
                            UpdatedAtUtc = null
                        };
                    }

                    string vaultPath = Path.Combine(_vaultDirectory, V4VaultFileName);
                    Argon2ParameterPolicy policy = (_kdfOptions ?? KdfOptions.Vault).Policy;
                    // The header supplies the VaultId that the mirror read checks against.
                    if (!VaultHeaderCodec.TryReadFile(vaultPath, out VaultHeader header, out _, policy))
                    {
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.Unavailable,
                            Reason = DiscountMirrorInvalidReason.HeaderUnreadable,
                            Cards = Array.Empty<DiscountCard>(),
                            UpdatedAtUtc = null
                        };
                    }

                    // A revert state with consent but no key ends up here.
                    if (string.IsNullOrEmpty(state.WrappedMirrorKey))
                    {
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.Unavailable,
                            Reason = DiscountMirrorInvalidReason.KeyMissing,
                            Cards = Array.Empty<DiscountCard>(),
                            UpdatedAtUtc = null
                        };
                    }

                    byte[] wrapped;
                    try
                    {
                        // Malformed base64 is reported the same way as a missing key.
                        wrapped = Convert.FromBase64String(state.WrappedMirrorKey);
                    }
                    catch
                    {
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.Unavailable,
                            Reason = DiscountMirrorInvalidReason.KeyMissing,
                            Cards = Array.Empty<DiscountCard>(),
                            UpdatedAtUtc = null
                        };
                    }

                    // A null result or a key that is not 32 bytes gives KeyUnwrapFailed; if Unwrap
                    // throws, the outer catch reports ReadFailed.
                    byte[]? mirrorKey = _keyStore.Unwrap(wrapped);
                    if (mirrorKey == null || mirrorKey.Length != 32)
                    {
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.Unavailable,
                            Reason = DiscountMirrorInvalidReason.KeyUnwrapFailed,
                            Cards = Array.Empty<DiscountCard>(),
                            UpdatedAtUtc = null
                        };
                    }

                    try
                    {
                        // The display path needs every card row, so it reads the full mirror (which
                        // also checks the row count against the meta row).
                        DiscountCardMirrorReadResult read = DiscountCardMirrorFile.Read(MirrorPath, mirrorKey, header.VaultId, metaOnly: false);
                        // Any invalid reason from the mirror read is passed through to the caller
                        // unchanged.
                        if (read.Reason != DiscountMirrorInvalidReason.None)
                        {
                            return new DiscountQuickAccessLoadResult
                            {
                                Status = DiscountMirrorLoadStatus.Unavailable,
                                Reason = read.Reason,
                                Cards = Array.Empty<DiscountCard>(),
                                UpdatedAtUtc = null
                            };
                        }

                        // A None reason is taken to mean the meta row is present.
                        DateTime? updatedAtUtc = ComputeUpdatedAtUtc(state, read.Meta!);

                        // An empty but valid mirror still reports when it was last built or
                        // verified.
                        if (read.Cards.Count == 0)
                        {
                            return new DiscountQuickAccessLoadResult
                            {
                                Status = DiscountMirrorLoadStatus.Empty,
                                Reason = DiscountMirrorInvalidReason.None,
                                Cards = Array.Empty<DiscountCard>(),
                                UpdatedAtUtc = updatedAtUtc
                            };
                        }

                        // Cards keep the order in which the mirror read returned them.
                        List<DiscountCard> cards = read.Cards.Select(DiscountCardMirrorMapper.ToDiscountCard).ToList();
                        return new DiscountQuickAccessLoadResult
                        {
                            Status = DiscountMirrorLoadStatus.Ready,
                            Reason = DiscountMirrorInvalidReason.None,
                            Cards = cards,
                            UpdatedAtUtc = updatedAtUtc
                        };
                    }
                    finally
                    {
                        // The key is cleared whether the read returned or threw.
                        Array.Clear(mirrorKey, 0, mirrorKey.Length);
                    }
                }
                catch (Exception)
                {
                    return new DiscountQuickAccessLoadResult
                    {
                        Status = DiscountMirrorLoadStatus.Unavailable,
                        Reason = DiscountMirrorInvalidReason.ReadFailed,
                        Cards = Array.Empty<DiscountCard>(),
                        UpdatedAtUtc = null
                    };
                }
            }, ct);
        }

        /// <summary>
        /// Gives the later of the mirror's build time and the last verification, but the
        /// verification counts only when it was of this same fingerprint.
        /// </summary>
        private static DateTime? ComputeUpdatedAtUtc(DiscountQuickAccessState state, DiscountCardMirrorMetaRow meta)
        {
            // The ticks stored in the meta row are treated as UTC.
            DateTime builtAtUtc = new DateTime(meta.BuiltAtUtcTicks, DateTimeKind.Utc);
            // The ordinal match makes sure the verification was of this mirror's contents. For
            // example, built at 10:00 and verified at 12:00 with the same fingerprint gives 12:00;
            // with a different fingerprint it gives 10:00.
            if (state.LastVerifiedAtUtc.HasValue && string.Equals(state.LastVerifiedFingerprint, meta.SourceFingerprint, StringComparison.Ordinal))
            {
                return state.LastVerifiedAtUtc.Value > builtAtUtc ? state.LastVerifiedAtUtc.Value : builtAtUtc;
            }

            return builtAtUtc;
        }
    }
}
