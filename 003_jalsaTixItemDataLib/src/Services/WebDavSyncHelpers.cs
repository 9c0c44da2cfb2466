/*
 * Stateless WebDAV vault synchronisation helpers, plus the option and result types that the sync
 * methods exchange with their callers. Every remote path is built by RemotePath under a single
 * directory name. Downloads go through DownloadFileAsync into a per-sync temp directory from
 * CreateTempDir, and the downloaded files are then opened as a temporary UniDataStore.
 * MergeRemoteIntoLocalAsync copies server records into the local store. Uploads first move
 * existing remote files to .bak through TryMoveToBakAsync, and deletions skip missing files
 * through TryDeleteIfExistsAsync. Most helpers rethrow OperationCanceledException but turn any
 * other exception into a false or null result.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Vault;

namespace jalsaTix.ItemDataLib.Services
{
    /// <summary>
    /// Caller inputs for a sync call. Both properties start unset: the password is null and the
    /// confirmation flag is false.
    /// </summary>
    public sealed class WebDavSyncOptions
    {
        public string? RemoteVaultPassword { get; set; }
        public bool ConfirmReplaceRemoteVault { get; set; }
    }

    /// <summary>
    /// Immutable outcome of a sync call. The constructor is private, so instances come only from
    /// the static factories below. Failed is the only factory that sets ErrorReason, and Completed
    /// is the only one that can set either boolean flag. Every other kind carries null and false.
    /// </summary>
    public sealed class WebDavSyncResult
    {
        public WebDavSyncResultKind Kind { get; }
        public string? ErrorReason { get; }
        public bool RemovedPlaintextFromServer { get; }
        public bool OldAppVersionDetected { get; }

        /// <summary>
        /// Assigns the get-only properties once. Nothing changes them after construction.
        /// </summary>
        private WebDavSyncResult(WebDavSyncResultKind kind, string? errorReason, bool removedPlaintextFromServer, bool oldAppVersionDetected)
        {
            Kind = kind;
            ErrorReason = errorReason;
            RemovedPlaintextFromServer = removedPlaintextFromServer;
            OldAppVersionDetected = oldAppVersionDetected;
        }

        // The V1 files deleted from the server are its plain copies.
        public static WebDavSyncResult Completed(bool uploadedNewHeader = false, bool deletedV1FromServer = false) =>
            new WebDavSyncResult(WebDavSyncResultKind.Completed, null, deletedV1FromServer, uploadedNewHeader);

        public static WebDavSyncResult Locked() =>
            new WebDavSyncResult(WebDavSyncResultKind.Locked, null, false, false);

        public static WebDavSyncResult RemotePasswordRequired() =>
            new WebDavSyncResult(WebDavSyncResultKind.RemotePasswordRequired, null, false, false);

        public static WebDavSyncResult WrongRemotePassword() =>
            new WebDavSyncResult(WebDavSyncResultKind.WrongRemotePassword, null, false, false);

        public static WebDavSyncResult ReplaceRemoteConfirmationRequired() =>
            new WebDavSyncResult(WebDavSyncResultKind.ReplaceRemoteConfirmationRequired, null, false, false);

        /// <summary>
        /// The reason is stored as given, with no null or empty check.
        /// </summary>
        public static WebDavSyncResult Failed(string reason) =>
            new WebDavSyncResult(WebDavSyncResultKind.Failed, reason, false, false);

        public static WebDavSyncResult RemoteHeaderInvalid() =>
            new WebDavSyncResult(WebDavSyncResultKind.RemoteHeaderInvalid, null, false, false);

        public static WebDavSyncResult LocalHeaderInvalid() =>
            new WebDavSyncResult(WebDavSyncResultKind.LocalHeaderInvalid, null, false, false);

        public static WebDavSyncResult InsufficientMemory() =>
            new WebDavSyncResult(WebDavSyncResultKind.InsufficientMemory, null, false, false);
    }

    /// <summary>
    /// Хелперы и константы sync-операций WebDAV. Без состояния — все вспомогательные методы static.
    /// Используются sync-методами WebDAV (Download/Upload V1, V2, cleanup).
    /// </summary>
    internal static class WebDavSyncHelpers
    {
        /// <summary>Имя сетевой папки jalsaTix.</summary>
        internal const string DirNameKeeper = "jalsaTix";

        /// <summary>Относительный remote-путь: Path.Combine(dirName, filename).</summary>
        internal static string RemotePath(string dirName, string filename)
        {
            // Path.Combine inserts the platform directory separator between the two parts. If
            // filename is rooted, Path.Combine returns filename alone. The relative Uri is built
            // only to be read back through OriginalString, so the combined text is returned
            // unchanged.
            return new Uri(Path.Combine(dirName, filename), UriKind.Relative).OriginalString;
        }

        /// <summary>
        /// Создаёт временный каталог для загрузки данных с сервера.
        /// Возвращает безопасный путь, который не пересекается с локальным хранилищем.
        /// </summary>
        internal static string CreateTempDir(string baseDir)
        {
            // The "N" GUID format is 32 hex digits without hyphens, so each call gets a fresh
            // directory name under baseDir, such as ".sync_tmp_" followed by those digits.
            string tempDir = Path.Combine(baseDir, ".sync_tmp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        /// <summary>
        /// Удаляет временный каталог.
        /// </summary>
        internal static void DeleteTempDir(string dir)
        {
            // Cleanup is best effort. Any exception, such as a file still held open by a store
            // that was not closed, is swallowed, and the directory may remain.
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch
            {
                // ignore
            }
        }

        // ============================================================
        // Общие хелперы download/moveToBak/upload/delete.
        // ============================================================

        /// <summary>
        /// Скачивает "jalsatix4.talvetec" не более чем на 4097 байт.
        /// Возвращает содержимое или null при ошибке.
        /// </summary>
        internal static async Task<byte[]?> DownloadHeaderAsync(
            IWebDavClient client, string dirName, CancellationToken ct)
        {
            // Cancellation is checked before any network call. It is also rethrown from the
            // request itself, so a cancelled download never shows up as a null result.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The stream keeps at most 4097 bytes of the response. If the response is longer,
                // one extra marker byte is appended, so a caller can detect an oversize header
                // from a result length of 4098.
                using var limitedStream = new LimitedMemoryStream(4097);
                bool ok = await client.GetAsync(RemotePath(dirName, "jalsatix4.talvetec"), limitedStream, ct);
                // A false return from GetAsync and a transport exception both produce null, so
                // callers cannot tell "missing" apart from "failed".
                return ok ? limitedStream.ToArray() : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Скачивает remote-файл в локальный путь (с перезаписью). Возвращает false при ошибке.
        /// </summary>
        internal static async Task<bool> DownloadFileAsync(
            IWebDavClient client, string dirName, string remoteFileName, string localPath, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileMode.Create truncates or creates the local file before the request. After a
                // false result the file can therefore exist, empty or partly written.
                using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                return await client.GetAsync(RemotePath(dirName, remoteFileName), fileStream, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Скачивает V1 файлы в указанный временный каталог и возвращает открытый
        /// <see cref="UniDataStore"/> или null при ошибке.
        /// Caller обязан его закрыть.
        /// </summary>
        internal static async Task<UniDataStore?> DownloadAndOpenV1TempStoreAsync(
            IWebDavClient client,
            string dirName,
            List<string> v1Names,
            string tempDir,
            CancellationToken ct)
        {
            // Downloads run in list order and stop at the first failure. For example, with three
            // names where the second fails, downloaded ends at 1, which is less than 3, so null is
            // returned without opening a store. An empty list passes this check with 0 equal to 0
            // and goes straight to ConnectDB.
            int downloaded = 0;
            foreach (var remoteFileName in v1Names)
            {
                ct.ThrowIfCancellationRequested();
                var localPath = Path.Combine(tempDir, remoteFileName);
                var ok = await DownloadFileAsync(client, dirName, remoteFileName, localPath, ct);
                if (!ok)
                    break;
                downloaded++;
            }

            if (downloaded < v1Names.Count)
                return null; // скачаны не все файлы

            // The store is rooted at the temp directory, so it reads only the freshly downloaded
            // copies and never the local vault files.
            var store = new UniDataStore(tempDir);
            if (!store.ConnectDB(v1Names))
            {
                // CloseDB is called even when the connection failed, so nothing stays open before
                // null is returned and the temp directory can be deleted.
                store.CloseDB();
                return null;
            }
            return store;
        }

        /// <summary>
        /// Скачивает V2-файл "jalsatix5.talvetec" в <paramref name="tempDir"/> и открывает store с DEK
        /// через ConnectDbV2. Возвращает открытый <see cref="UniDataStore"/> или null.
        /// </summary>
        internal static async Task<UniDataStore?> DownloadAndOpenV2DataTempStoreAsync(
            IWebDavClient client,
            string dirName,
            byte[] dek,
            string tempDir,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Only the data file is downloaded here. The DEK is passed in by the caller and is not
            // read from any downloaded header.
            var dataPath = Path.Combine(tempDir, "jalsatix5.talvetec");
            var ok = await DownloadFileAsync(client, dirName, "jalsatix5.talvetec", dataPath, ct);
            if (!ok)
                return null;
            var store = new UniDataStore(tempDir);
            // The same close-on-failure rule as the V1 path applies here. On success the caller
            // owns the returned store and must close it.
            if (!store.ConnectDbV2(dek))
            {
                store.CloseDB();
                return null;
            }
            return store;
        }

        /// <summary>
        /// Перенос записей из <paramref name="remoteStore"/> в <paramref name="localStore"/> по правилу
        /// «server wins при DateModify-newer или удалении на сервере, если локальная запись не удалена».
        /// </summary>
        internal static async Task MergeRemoteIntoLocalAsync(
            UniDataStore localStore,
            UniDataStore remoteStore,
            CancellationToken cancellationToken)
        {
            // All six local collections are read up front with the same true argument. The later
            // GUID lookups run against these snapshots, not against the store.
            var itemsData = await localStore.GetItemsAsync(true);
            var cardsData = await localStore.GetCreditCardsAsync(true);
            var categoriesData = await localStore.GetCategoriesAsync(true);
            var totpData = await localStore.GetTOTPItemsAsync(true);
            var discountCardsData = await localStore.GetDiscountCardsAsync(true);
            var documentsData = await localStore.GetDocumentsAsync(true);
            // This is the method's only cancellation check. Once the remote reads begin, the merge
            // loops run to completion.
            cancellationToken.ThrowIfCancellationRequested();

            var itemsDataFromServer = await remoteStore.GetItemsAsync(true);
            var cardsDataFromServer = await remoteStore.GetCreditCardsAsync(true);
            var categoriesDataFromServer = await remoteStore.GetCategoriesAsync(true);
            var totpDataFromServer = await remoteStore.GetTOTPItemsAsync(true);
            var discountCardsDataFromServer = await remoteStore.GetDiscountCardsAsync(true);
            var documentsDataFromServer = await remoteStore.GetDocumentsAsync(true);

            // Each of the six loops applies the same rule to one record type. Local records that
            // have no GUID match on the server are never touched, so the merge only adds or
            // overwrites and never removes local data.
            foreach (var item in itemsDataFromServer)
            {
                // This is a linear GUID search per remote record, so the cost grows with local
                // count times remote count. A null result means the record is new to this device.
                Item? storedItem = itemsData.Count() > 0 ? itemsData.FirstOrDefault(it => it.GUID == item.GUID) : null;
                if (storedItem is not null)
                {
                    // A locally deleted record is never overwritten. Otherwise the server copy
                    // wins if it is deleted or strictly newer. For example, local DateModify 10:00
                    // against remote 10:05 updates the local record, while equal timestamps keep
                    // the local version.
                    if (!UniDataStore.IsDeletedItem(storedItem)
                        && (UniDataStore.IsDeletedItem(item) || item.DateModify > storedItem.DateModify))
                    {
                        // The server values are copied into the existing local object, which keeps
                        // that object's identity for the UpdateItemAsync call.
                        item?.CopyTo(storedItem, false);
                        await localStore.UpdateItemAsync(storedItem, false);
                    }
                }
                else
                {
                    // The remote record is added as a clone, so the local store gets its own
                    // object and not one owned by the temporary remote store.
                    var addingItem = (Item)((ICloneable)item).Clone();
                    await localStore.AddItemAsync(addingItem, false);
                }
            }

            // Credit cards follow the same GUID, deletion and DateModify rule as items.
            foreach (var item in cardsDataFromServer)
            {
                CreditCard? storedItem = cardsData.Count() > 0 ? cardsData.FirstOrDefault(it => it.GUID == item.GUID) : null;
                if (storedItem is not null)
                {
                    if (!UniDataStore.IsDeletedItem(storedItem)
                        && (UniDataStore.IsDeletedItem(item) || item.DateModify > storedItem.DateModify))
                    {
                        item.CopyTo(storedItem, false);
                        await localStore.UpdateItemAsync(storedItem, false);
                    }
                }
                else
                {
                    var addingItem = (CreditCard)((ICloneable)item).Clone();
                    await localStore.AddItemAsync(addingItem, false);
                }
            }

            // Categories mark deletion with Flag 2 rather than with IsDeletedItem, and they are
            // written through the category-specific Update and Add methods.
            foreach (var category in categoriesDataFromServer)
            {
                Category? storedCategory = categoriesData.Count() > 0 ? categoriesData.FirstOrDefault(it => it.GUID == category.GUID) : null;
                if (storedCategory is not null)
                {
                    // Удаление категории (Flag=2) имеет приоритет — даже если локальная DateModify новее; иначе проверяем DateModify.
                    if (storedCategory.Flag != 2
                        && (category.Flag == 2
                            || category.DateModify > storedCategory.DateModify))
                    {
                        category.CopyTo(storedCategory, false);
                        await localStore.UpdateCategoryAsync(storedCategory, false);
                    }
                }
                else
                {
                    var addingItem = (Category)((ICloneable)category).Clone();
                    await localStore.AddCategoryAsync(addingItem, false);
                }
            }

            // TOTP entries follow the same rule and are written through the generic
            // UpdateItemAsync and AddItemAsync methods.
            foreach (var totpItem in totpDataFromServer)
            {
                TOTPItem? storedTOTPItem = totpData.Count() > 0 ? totpData.FirstOrDefault(it => it.GUID == totpItem.GUID) : null;
                if (storedTOTPItem is not null)
                {
                    if (!UniDataStore.IsDeletedItem(storedTOTPItem)
                        && (UniDataStore.IsDeletedItem(totpItem) || totpItem.DateModify > storedTOTPItem.DateModify))
                    {
                        totpItem.CopyTo(storedTOTPItem, false);
                        await localStore.UpdateItemAsync(storedTOTPItem, false);
                    }
                }
                else
                {
                    var addingItem = (TOTPItem)((ICloneable)totpItem).Clone();
                    await localStore.AddItemAsync(addingItem, false);
                }
            }

            // Discount cards follow the same rule.
            foreach (var discountCard in discountCardsDataFromServer)
            {
                DiscountCard? storedDiscountCard = discountCardsData.Count() > 0 ? discountCardsData.FirstOrDefault(it => it.GUID == discountCard.GUID) : null;
                if (storedDiscountCard is not null)
                {
                    if (!UniDataStore.IsDeletedItem(storedDiscountCard)
                        && (UniDataStore.IsDeletedItem(discountCard) || discountCard.DateModify > storedDiscountCard.DateModify))
                    {
                        discountCard.CopyTo(storedDiscountCard, false);
                        await localStore.UpdateItemAsync(storedDiscountCard, false);
                    }
                }
                else
                {
                    var addingItem = (DiscountCard)((ICloneable)discountCard).Clone();
                    await localStore.AddItemAsync(addingItem, false);
                }
            }

            // Documents follow the same rule and are the last type merged.
            foreach (var document in documentsDataFromServer)
            {
                DocumentItem? storedDocument = documentsData.Count() > 0 ? documentsData.FirstOrDefault(it => it.GUID == document.GUID) : null;
                if (storedDocument is not null)
                {
                    if (!UniDataStore.IsDeletedItem(storedDocument)
                        && (UniDataStore.IsDeletedItem(document) || document.DateModify > storedDocument.DateModify))
                    {
                        document.CopyTo(storedDocument, false);
                        await localStore.UpdateItemAsync(storedDocument, false);
                    }
                }
                else
                {
                    var addingDocument = (DocumentItem)((ICloneable)document).Clone();
                    await localStore.AddItemAsync(addingDocument, false);
                }
            }
        }

        /// <summary>
        /// MOVE существующего remote-файла в <c>&lt;name&gt;.bak</c> с перезаписью.
        /// Отсутствие файла на сервере — успех.
        /// </summary>
        internal static async Task<bool> TryMoveToBakAsync(
            IWebDavClient client,
            string dirName,
            string filename,
            CancellationToken ct)
        {
            // Both the existence check and the move use this same relative path. The destination
            // path only appends ".bak".
            string sourcePath = RemotePath(dirName, filename);
            RemoteExistence exists;
            try
            {
                // ExistsAsync reports three states. A thrown exception is treated like the Error
                // state, as a failure, and cancellation is passed through.
                exists = await client.ExistsAsync(sourcePath, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
            // A missing file counts as success, so the first upload to an empty directory can go
            // ahead.
            if (exists == RemoteExistence.NotFound)
                return true;
            if (exists == RemoteExistence.Error)
                return false;

            try
            {
                string destRelative = RemotePath(dirName, filename + ".bak");
                // Overwrite is true, so an older .bak of the same name is replaced. Only one
                // backup generation is kept per file.
                return await client.MoveAsync(sourcePath, destRelative, true, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Атомарная загрузка локального файла в указанный remote-каталог под заданным именем через tempname-and-move:
        /// PUT во временный URL <c>{dirName}/{finalName}.uploading</c>, затем MOVE с overwrite=true на финальный.
        /// </summary>
        internal static async Task<bool> UploadFileAtomicAsync(
            IWebDavClient client,
            string dirName,
            string localPath,
            string finalName,
            CancellationToken ct)
        {
            // For example, a finalName of "jalsatix5.talvetec" is first PUT as
            // "jalsatix5.talvetec.uploading". The final name is touched only by the MOVE.
            string tempName = finalName + ".uploading";
            try
            {
                // The using block closes the local file before the MOVE, so the read handle is not
                // held during the second request.
                using (var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
                {
                    bool putOk = await client.PutAsync(RemotePath(dirName, tempName), fileStream, ct);
                    if (!putOk)
                        return false;
                }

                // If the PUT succeeds but this MOVE fails, false is returned and the temp-named
                // file stays on the server.
                return await client.MoveAsync(
                    RemotePath(dirName, tempName),
                    RemotePath(dirName, finalName),
                    true,
                    ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Загрузка V2-набора на сервер: MOVE <c>jalsatix4.talvetec</c> и <c>jalsatix5.talvetec</c> в <c>.bak</c>,
        /// затем атомарный upload <c>jalsatix5.talvetec</c> и <c>jalsatix4.talvetec</c>.
        /// </summary>
        internal static async Task<bool> UploadV2Async(
            IWebDavClient client,
            string dirName,
            UniDataStore localStore,
            CancellationToken ct)
        {
            // Both existing remote files are moved to .bak before anything is uploaded. Any false
            // result stops the sequence at once, leaving whatever moves have already happened in
            // place.
            if (!await TryMoveToBakAsync(client, dirName, "jalsatix4.talvetec", ct))
                return false;
            if (!await TryMoveToBakAsync(client, dirName, "jalsatix5.talvetec", ct))
                return false;
            // Cancellation is checked between the remote steps, so a cancel can land after the
            // backups but before the uploads.
            ct.ThrowIfCancellationRequested();

            // The local paths come from the store, so the uploaded bytes are the store's current
            // files on disk.
            string dataPath = localStore.GetDatabasePath("jalsatix5.talvetec");
            // The data file is uploaded before the header. If the header upload fails, the remote
            // jalsatix5.talvetec is already new while jalsatix4.talvetec exists only as .bak.
            if (!await UploadFileAtomicAsync(client, dirName, dataPath, "jalsatix5.talvetec", ct))
                return false;
            ct.ThrowIfCancellationRequested();

            string headerPath = localStore.GetDatabasePath("jalsatix4.talvetec");
            if (!await UploadFileAtomicAsync(client, dirName, headerPath, "jalsatix4.talvetec", ct))
                return false;
            return true;
        }

        /// <summary>
        /// Безусловный upload всех файлов из списка. Для каждого: MOVE существующего на сервере файла в "&lt;name&gt;.bak"
        /// (с игнорированием 404), затем PUT локального.
        /// Возвращает false при первой критической ошибке.
        /// </summary>
        internal static async Task<bool> UploadFilesAsync(
            IWebDavClient client,
            string dirName,
            List<string> filenames,
            UniDataStore dataStore,
            CancellationToken ct)
        {
            try
            {
                // Unlike most helpers in this class, this method turns cancellation into a false
                // result rather than rethrowing it. Callers see cancellation as an ordinary
                // failure here.
                ct.ThrowIfCancellationRequested();

                // Гарантируем, что целевой каталог на сервере существует.
                try { await client.MkColAsync(dirName, ct); } catch { /* уже есть — норма */ }

                // MOVE существующих remote-файлов в bak — сначала для всех файлов
                foreach (var name in filenames)
                {
                    // Every file is backed up before any PUT starts. A PUT failure in the second
                    // loop can therefore leave some names present on the server only as .bak.
                    ct.ThrowIfCancellationRequested();
                    bool moved = await TryMoveToBakAsync(client, dirName, name, ct);
                    if (!moved)
                        return false; // критическая ошибка при неуспешном move
                }

                // PUT актуальных локальных файлов
                foreach (var name in filenames)
                {
                    // These are plain PUTs to the final name, without the .uploading temp-and-move
                    // step used by UploadFileAtomicAsync.
                    ct.ThrowIfCancellationRequested();
                    var localPath = dataStore.GetDatabasePath(name);
                    // The stream is declared inside the loop body, so each local file is closed at
                    // the end of its own iteration.
                    using var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read);
                    bool putOk = await client.PutAsync(RemotePath(dirName, name), fileStream, ct);
                    if (!putOk)
                        return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Best-effort DELETE remote-файла с игнорированием 404. Возвращает false только при транспортной/неожиданной ошибке.
        /// </summary>
        internal static async Task<bool> TryDeleteIfExistsAsync(
            IWebDavClient client, string dirName, string filename, CancellationToken ct)
        {
            try
            {
                string path = RemotePath(dirName, filename);
                RemoteExistence exists = await client.ExistsAsync(path, ct);
                // This mirrors TryMoveToBakAsync: a missing file succeeds, and an Error state
                // fails without sending a DELETE.
                if (exists == RemoteExistence.NotFound)
                    return true; // нечего удалять — норма
                if (exists == RemoteExistence.Error)
                    return false;

                return await client.DeleteAsync(path, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Удаление V1-набора с сервера вместе с его <c>.bak</c>-копиями.
        /// </summary>
        internal static async Task<bool> DeleteV1FromServerAsync(
            IWebDavClient client,
            string dirName,
            List<string> v1Names,
            CancellationToken ct)
        {
            // Failures do not stop the loop. Every file and every .bak is attempted, and the
            // results are combined with AND. For example, two names mean four DELETE attempts, and
            // if any one fails the result is false while the other three still run. Cancellation
            // is rethrown by TryDeleteIfExistsAsync and ends the loop.
            bool allOk = true;
            foreach (var name in v1Names)
            {
                bool ok = await TryDeleteIfExistsAsync(client, dirName, name, ct);
                allOk &= ok;
                ok = await TryDeleteIfExistsAsync(client, dirName, name + ".bak", ct);
                allOk &= ok;
            }
            return allOk;
        }

        /// <summary>
        /// This memory stream caps how much of a response body it keeps, and it is used for the
        /// header download.
        /// </summary>
        private sealed class LimitedMemoryStream : MemoryStream
        {
            private readonly int _limit;
            private bool _exceeded;

            /// <summary>
            /// The initial buffer capacity is the limit, but never more than 8192 bytes.
            /// </summary>
            internal LimitedMemoryStream(int limit) : base(Math.Min(limit, 8192))
            {
                _limit = limit;
            }

            /// <summary>
            /// Once the limit has been crossed, every later write is dropped. The length therefore
            /// stays at limit plus one no matter how much more data arrives.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (_exceeded)
                    return;
                // Length counts what has been written so far. For example, with a limit of 4097
                // and a first write of 5000 bytes, remaining is 4097, so 4097 bytes are kept.
                int remaining = _limit - (int)Length;
                int toWrite = Math.Min(count, remaining);
                if (toWrite > 0)
                    base.Write(buffer, offset, toWrite);
                if (toWrite < count)
                {
                    // In the same example, toWrite of 4097 is less than count of 5000, so the flag
                    // is set and one zero byte is appended, giving a length of 4098.
                    _exceeded = true;
                    // +1 байт за лимитом — признак превышения размера.
                    base.Write(new byte[1], 0, 1);
                }
            }
        }

        /// <summary>
        /// This key store has no device key. The wrap and HMAC-creation methods throw
        /// NotSupportedException, while the lookup-style methods return null, as if no key existed.
        /// </summary>
        internal sealed class NullDeviceKeyStore : IDeviceKeyStore
        {
            public byte[] WrapDeviceKey(byte[] plaintext)
            {
                throw new NotSupportedException("NullDeviceKeyStore используется только для UnlockWithPassword.");
            }

            /// <summary>
            /// A null result tells the caller that the wrapped key cannot be recovered on this
            /// path.
            /// </summary>
            public byte[]? UnwrapDeviceKey(byte[] wrapped)
            {
                return null;
            }

            public byte[] ComputeHmac(byte[] data)
            {
                throw new NotSupportedException("NullDeviceKeyStore используется только для UnlockWithPassword.");
            }

            /// <summary>
            /// This also returns null rather than throwing, reporting that no existing key is
            /// available.
            /// </summary>
            public byte[]? TryComputeHmacWithExistingKey(byte[] data)
            {
                return null;
            }

            /// <summary>
            /// Deleting keys is a no-op, because this store never holds any.
            /// </summary>
            public void DeleteAllKeys()
            {
            }
        }
    }
}
