/*
 * Persists vault records, categories and settings in SQLite through sqlite-net, using one of two
 * on-disk layouts. The v1 layout is three files gated by a stored master password. The v2 layout
 * is chosen whenever its header file exists; its data and settings files are opened with a 32-byte
 * key under SQLCipher. Record, category and settings operations first call ConnectDB with the
 * standard file list, which lazily opens the shared m_database and m_databaseSettings connections,
 * keeps them in line with the layout on disk, and records the outcome in LastConnectResult and
 * LastConnectError. Deletion is soft: rows get the Delete flag and a fresh DateModify, and some
 * readers filter them out with IsDeletedItem or in their queries. The IfActive and section methods
 * check and write inside one transaction and report result enums instead of row counts, while
 * several connect paths block on async calls and turn wrapped SQLite errors into OpenFailed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Vault;
using SQLite;
namespace jalsaTix.ItemDataLib.Services
{
    /// <summary>
    /// One instance owns at most one open pair of data and settings connections. The
    /// master-password file is opened and closed within each call that needs it, and the v2 header
    /// is only ever tested for existence.
    /// </summary>
    public class UniDataStore
    {
        // ----------------------------------------------------
        // Файлы хранилища v2: шапка (плейнтекст), данные и настройки (SQLCipher)
        // ----------------------------------------------------
        public const string VaultHeaderFileName = "jalsatix4.talvetec";

        /// <summary>
        /// Data file of the v2 layout. It is opened with the DEK through SetVaultCipherPragmas and
        /// holds the same record and category tables as the v1 data file.
        /// </summary>
        public const string VaultDataFileName = "jalsatix5.talvetec";

        /// <summary>
        /// Settings file of the v2 layout, keyed with the same DEK as the data file. Its single
        /// SettingsData row backs the PIN and finger checks below.
        /// </summary>
        public const string VaultSettingsFileName = "jalsatix6.talvetec";

        /// <summary>
        /// Shared connection to the data file (second entry of the v1 list, or the v2 data file).
        /// Null means not connected; any non-null value makes ConnectDB and ConnectDbV2 return true
        /// at once without further checks.
        /// </summary>
        private SQLiteAsyncConnection m_database;

        /// <summary>
        /// Connection to the settings file. It is opened after m_database and is closed together
        /// with it by CloseDB and by every connect failure path.
        /// </summary>
        private SQLiteAsyncConnection m_databaseSettings;

        // Тип текущего соединения m_database/m_databaseSettings через ConnectDB(List<string>):
        // true — v2 (из DEK), false — v1 (из списка файлов), null — соединения нет.
        private bool? m_standardConnectionIsV2;

        /// <summary>
        /// Перехват записи для тестов: вызывается внутри транзакции непосредственно перед изменением записи.
        /// </summary>
        internal Action<int> RecordWriteFaultHook { get; set; }

        /// <summary>
        /// Перехват записи секций для тестов: вызывается с порядковым номером записи внутри транзакции.
        /// </summary>
        internal Action<int> SectionWriteFaultHook { get; set; }

        /// <summary>
        /// Fixed GUID of the standard "all" category; GetCountItemsForCategory counts every active
        /// Item for it.
        /// </summary>
        public static string GuidCategoryAll => guidStandartCategory1;

        /// <summary>
        /// Name written into the standard category row only when AddDefaultCategory first creates
        /// it. It must be assigned before the first connect, or the row is stored with a null Name;
        /// later changes to this property do not rewrite rows that already exist.
        /// </summary>
        public static string CategoryNameAll { get; set; }

        /// <summary>
        /// Fixed GUID of the standard cards category; counts for it come from the CreditCard table.
        /// </summary>
        public static string GuidCategoryCard => guidStandartCategory2;

        /// <summary>
        /// Same rule as CategoryNameAll: it is read only when the cards category row is missing at
        /// connect time.
        /// </summary>
        public static string CategoryNameCards { get; set; }

        /// <summary>
        /// Fixed GUID of the standard discount-card category; counts for it come from the
        /// DiscountCard table.
        /// </summary>
        public static string GuidCategoryDiscountCard => guidStandartCategory3;

        public static string CategoryNameDiscountCards { get; set; }

        /// <summary>
        /// Fixed GUID of the standard documents category; counts for it come from the DocumentItem
        /// table.
        /// </summary>
        public static string GuidCategoryDocument => guidStandartCategory4;

        public static string CategoryNameDocuments { get; set; }

        /// <summary>
        /// Number of standard categories seeded by AddDefaultCategory. It is a constant and is not
        /// computed from the GUID fields.
        /// </summary>
        public static int StandartCategoryCounts => 4;

        /// <summary>
        /// Standard v1 file list, and its order matters: index 0 holds MasterData, index 1 the
        /// records and categories, index 2 SettingsData. ConnectDB recognises this exact list
        /// instance by reference, so a new list holding the same three names counts as non-standard
        /// and skips both the v2 route and reconciliation.
        /// </summary>
        private List<string> m_standartNames = new List<string>() { "jalsatix2.talvetec", "jalsatix.talvetec", "jalsatix3.talvetec" };

        /// <summary>
        /// Returns the live list rather than a copy. Passing it back to ConnectDB therefore counts
        /// as the standard set, and any change made to it affects every later open.
        /// </summary>
        public List<string> StandartNames => m_standartNames;

        /// <summary>
        /// Directory that GetDatabasePath combines with each file name. Changing it does not close
        /// connections already opened under the old directory.
        /// </summary>
        public string DatabasePath { get; set; }

        // Причина последней попытки ConnectDB (ItemDataLib.Services.ConnectDbResult).
        public ConnectDbResult LastConnectResult { get; private set; } = ConnectDbResult.NotInitialized;

        // Исключение последнего отказа открытия (ошибка ключа SQLCipher и т.п.); null при успехе.
        public Exception LastConnectError { get; private set; }

        // Контекст разблокировки v2 (источник DEK).
        public UnlockContext UnlockContext { get; set; }

        /// <summary>
        /// Only stores the directory. No file is opened or created until a connect or master-data
        /// call.
        /// </summary>
        public UniDataStore(string databasePath)
        {
            DatabasePath = databasePath;
        }

        // Полный путь файла хранилища в каталоге DatabasePath.
        internal string GetDatabasePath(string filename)
        {
            // Path.Combine drops DatabasePath when the second argument is an absolute path. Every
            // caller in this class passes a bare file name.
            return Path.Combine(DatabasePath, filename);
        }

        /// <summary>
        /// Есть ли хранилище v2 на диске (файл шапки). Решает маршрут открытия: v2 → ConnectDbV2(DEK), иначе v1.
        /// </summary>
        private bool IsVaultV2Present()
        {
            // Only the header's existence is checked, not its content. An empty or damaged header
            // file still sends the standard connect down the v2 route.
            return File.Exists(GetDatabasePath(VaultHeaderFileName));
        }

        /// <summary>
        /// Opens the standard set; routing between v1 and v2 happens in the overload.
        /// </summary>
        public bool ConnectDB()
        {
            return ConnectDB(m_standartNames);
        }

        /// <summary>
        /// Returns true when data and settings are usable or already open. For the standard list it
        /// may switch to v2. Otherwise it opens the three given files as v1, first requiring a
        /// non-empty master password. Example: in a fresh directory with no header, the master file
        /// is created and found empty, and the call returns false with NotInitialized before the
        /// data file is ever created.
        /// </summary>
        public bool ConnectDB(List<string> listFilenames)
        {
            // Для стандартного набора файлов соединение сверяется с диском;
            // при наличии шапки v2 открывается хранилище v2.
            bool isStandard = listFilenames == m_standartNames;
            // Reconciliation runs before the early return below, so a connection of the wrong
            // layout is closed instead of being reused.
            if (isStandard)
            {
                ReconcileStandardConnectionWithDisk();
            }

            // An open data connection short-circuits everything that follows, including the state
            // of m_databaseSettings and, for non-standard lists, any layout check.
            if (m_database != null)
            {
                return true;
            }
            // With fewer than three names, the method returns true without opening anything.
            // Callers that also test m_database for null then find no connection and stop.
            if (listFilenames.Count < 3)
            {
                return true;
            }

            // The v2 route applies only to the standard list. A caller-supplied list always opens
            // as v1, even when the header exists.
            if (isStandard && IsVaultV2Present())
            {
                return ConnectDbV2FromContext();
            }

            // The third argument makes sqlite-net store DateTime values as ticks. Every connection
            // string in this class passes the same value, so dates read back consistently across
            // files.
            SQLiteConnectionString databaseString = new SQLiteConnectionString(GetDatabasePath(listFilenames[0]), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.Create | SQLiteOpenFlags.ProtectionComplete, true);
            SQLiteAsyncConnection masterDB = new SQLiteAsyncConnection(databaseString);
            try
            {
                // Creating the table also creates the master file on first use. Wait wraps
                // failures in an AggregateException, hence the InnerException test: a SQLite error
                // becomes OpenFailed, and anything else is rethrown.
                masterDB.CreateTableAsync<MasterData>().Wait();
            }
            catch (Exception ex)
            {
                if (ex.InnerException is SQLiteException)
                {
                    SafeCloseAsync(masterDB);
                    SetConnectFailed(ex.InnerException);
                    return false;
                }
                throw;
            }

            // The master connection is closed right after the read and never kept. Only the
            // presence of a password matters here, not its value.
            string password = GetMasterPwd(masterDB);
            SafeCloseAsync(masterDB);
            // A missing row or empty password means the store was never initialised. In that case
            // the data and settings files are not opened.
            if (string.IsNullOrEmpty(password))
            {
                LastConnectResult = ConnectDbResult.NotInitialized;
                return false;
            }

            databaseString = new SQLiteConnectionString(GetDatabasePath(listFilenames[1]), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.Create | SQLiteOpenFlags.ProtectionComplete, true);
            // The connection is assigned to the field before the tables are created because
            // AddDefaultCategory reads m_database and returns early while it is null.
            m_database = new SQLiteAsyncConnection(databaseString);
            try
            {
                // CreateTableAsync leaves existing tables in place, so this runs on every open. It
                // also gives a fresh file the full schema before the standard categories are
                // seeded.
                m_database.CreateTableAsync<Item>().Wait();
                m_database.CreateTableAsync<CreditCard>().Wait();
                m_database.CreateTableAsync<TOTPItem>().Wait();
                m_database.CreateTableAsync<DiscountCard>().Wait();
                m_database.CreateTableAsync<DocumentItem>().Wait();
                m_database.CreateTableAsync<Category>().Wait();
                AddDefaultCategory();
            }
            catch (Exception ex2)
            {
                if (ex2.InnerException is SQLiteException)
                {
                    // Clearing the field lets the next ConnectDB retry from scratch instead of
                    // short-circuiting on a half-open connection.
                    SafeCloseAsync(m_database);
                    m_database = null;
                    SetConnectFailed(ex2.InnerException);
                    return false;
                }
                throw;
            }

            databaseString = new SQLiteConnectionString(GetDatabasePath(listFilenames[2]), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.Create | SQLiteOpenFlags.ProtectionComplete, true);
            m_databaseSettings = new SQLiteAsyncConnection(databaseString);
            try
            {
                m_databaseSettings.CreateTableAsync<SettingsData>().Wait();
            }
            catch (Exception ex3)
            {
                if (ex3.InnerException is SQLiteException)
                {
                    // Both connections are dropped when settings fail, so data and settings are
                    // either open together or not at all.
                    SafeCloseAsync(m_databaseSettings);
                    m_databaseSettings = null;
                    SafeCloseAsync(m_database);
                    m_database = null;
                    SetConnectFailed(ex3.InnerException);
                    return false;
                }
                throw;
            }

            LastConnectResult = ConnectDbResult.Success;
            LastConnectError = null;
            // Only the standard list records its layout. For other lists the flag stays null, and
            // ReconcileStandardConnectionWithDisk then leaves the connection alone.
            if (isStandard)
            {
                m_standardConnectionIsV2 = false;
            }

            return true;
        }

        // Если тип открытого стандартного соединения не совпадает с наличием шапки v2 на диске,
        // соединение закрывается, чтобы следующий ConnectDB открыл хранилище нужного формата.
        private void ReconcileStandardConnectionWithDisk()
        {
            // A connection with no recorded layout is left as it is. This covers connections
            // opened through a non-standard list or directly through ConnectDbV2.
            if (m_database == null || !m_standardConnectionIsV2.HasValue)
            {
                return;
            }

            // Example: a v1 connection (flag false) is open and a v2 header now exists. The values
            // differ, so CloseDB runs and ConnectDB continues into the v2 route. A v2 connection
            // whose header has gone is likewise closed and reopened as v1.
            bool isV2Present = IsVaultV2Present();
            if (m_standardConnectionIsV2.Value != isV2Present)
            {
                CloseDB();
            }
        }

        // ----------------------------------------------------
        // Формат 2: данные и настройки под SQLCipher, ключ — DEK. Таблицы те же, что в v1.
        // ----------------------------------------------------
        public bool ConnectDbV2(byte[] dek)
        {
            // Returns true for any open connection, even a v1 one, without checking the key
            // against it.
            if (m_database != null)
            {
                return true;
            }
            // The key length is checked before any file is touched. A null key, or any length
            // other than 32 bytes, records OpenFailed with an ArgumentException.
            if (dek == null || dek.Length != 32)
            {
                SetConnectFailed(new ArgumentException("DEK должен быть массивом из 32 байт.", nameof(dek)));
                return false;
            }

            // Unlike v1, there is no master-password step. If the key does not fit an existing
            // file, the first statement (the table creation below) fails with a SQLite error and
            // takes the OpenFailed branch.
            SQLiteConnectionString databaseString = new SQLiteConnectionString(GetDatabasePath(VaultDataFileName), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.Create | SQLiteOpenFlags.ProtectionComplete, true, dek, SetVaultCipherPragmas);
            m_database = new SQLiteAsyncConnection(databaseString);
            try
            {
                m_database.CreateTableAsync<Item>().Wait();
                m_database.CreateTableAsync<CreditCard>().Wait();
                m_database.CreateTableAsync<TOTPItem>().Wait();
                m_database.CreateTableAsync<DiscountCard>().Wait();
                m_database.CreateTableAsync<DocumentItem>().Wait();
                m_database.CreateTableAsync<Category>().Wait();
                AddDefaultCategory();
            }
            catch (Exception ex)
            {
                if (ex.InnerException is SQLiteException)
                {
                    // Same cleanup as in the v1 path: the half-open data connection is closed and
                    // cleared so the next attempt starts over.
                    SafeCloseAsync(m_database);
                    m_database = null;
                    SetConnectFailed(ex.InnerException);
                    return false;
                }
                throw;
            }

            databaseString = new SQLiteConnectionString(GetDatabasePath(VaultSettingsFileName), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.Create | SQLiteOpenFlags.ProtectionComplete, true, dek, SetVaultCipherPragmas);
            m_databaseSettings = new SQLiteAsyncConnection(databaseString);
            try
            {
                m_databaseSettings.CreateTableAsync<SettingsData>().Wait();
            }
            catch (Exception ex2)
            {
                if (ex2.InnerException is SQLiteException)
                {
                    SafeCloseAsync(m_databaseSettings);
                    m_databaseSettings = null;
                    SafeCloseAsync(m_database);
                    m_database = null;
                    SetConnectFailed(ex2.InnerException);
                    return false;
                }
                throw;
            }

            // This entry point does not set m_standardConnectionIsV2; only ConnectDbV2FromContext
            // does. Only connections made through the standard route are later reconciled with the
            // disk.
            LastConnectResult = ConnectDbResult.Success;
            LastConnectError = null;
            return true;
        }

        // DEK берётся из UnlockContext и обнуляется сразу после соединения; без DEK результат — Locked.
        private bool ConnectDbV2FromContext()
        {
            // A missing UnlockContext and a null key both mean the vault is locked. They are
            // reported as Locked with no error, not as OpenFailed.
            byte[] dek = UnlockContext?.GetDekCopy();
            if (dek == null)
            {
                LastConnectResult = ConnectDbResult.Locked;
                LastConnectError = null;
                return false;
            }

            try
            {
                bool result = ConnectDbV2(dek);
                if (result)
                {
                    // The layout flag is set only on success, so a failed attempt leaves nothing
                    // for ReconcileStandardConnectionWithDisk to compare.
                    m_standardConnectionIsV2 = true;
                }

                return result;
            }
            finally
            {
                // The finally block clears the key array on success, on failure and when
                // ConnectDbV2 throws.
                Array.Clear(dek, 0, dek.Length);
            }
        }

        // Настройка шифрования обоих соединений v2 (SQLCipher) до установки ключа.
        internal static void SetVaultCipherPragmas(SQLiteConnection connection)
        {
            connection.ExecuteScalar<string>("PRAGMA cipher='sqlcipher';");
            connection.ExecuteScalar<string>("PRAGMA legacy=4;");
        }

        private void SetConnectFailed(Exception error)
        {
            // Shared by every open failure, so an OpenFailed result always comes with its causing
            // exception in LastConnectError.
            LastConnectResult = ConnectDbResult.OpenFailed;
            LastConnectError = error;
        }

        // Закрытие соединения без выброса исключений.
        private static void SafeCloseAsync(SQLiteAsyncConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            try
            {
                // Close errors are swallowed so that a failing close during cleanup cannot hide
                // the error being reported.
                connection.CloseAsync().Wait();
            }
            catch
            {
                // Ошибки закрытия игнорируются.
            }
        }

        /// <summary>
        /// Unlike SafeCloseAsync, close errors propagate here. If the data close throws, the
        /// settings connection and the layout flag stay as they were.
        /// </summary>
        public void CloseDB()
        {
            if (m_database != null)
            {
                m_database.CloseAsync().Wait();
                m_database = null;
            }
            if (m_databaseSettings != null)
            {
                m_databaseSettings.CloseAsync().Wait();
                m_databaseSettings = null;
            }

            // Clearing the flag makes the next standard ConnectDB decide the layout afresh from
            // the disk.
            m_standardConnectionIsV2 = null;
        }

        /// <summary>
        /// Writes the single MasterData row of the v1 layout: an existing row keeps its Id and is
        /// overwritten, otherwise a new row is inserted. Only a table-creation failure becomes
        /// OpenFailed. Errors during the read or the write propagate to the caller after the master
        /// file is closed.
        /// </summary>
        public bool SaveMasterData(MasterData data)
        {
            if (IsVaultV2Present())
            {
                // v2: мастер-данных в открытом виде нет, запись таблицы MasterData создала бы хранилище v1.
                LastConnectResult = ConnectDbResult.Locked;
                LastConnectError = null;
                return false;
            }

            // No open flags are given here, unlike in ConnectDB, so sqlite-net's defaults apply to
            // this master connection.
            SQLiteAsyncConnection masterDB = new SQLiteAsyncConnection(new SQLiteConnectionString(GetDatabasePath(m_standartNames[0]), true));
            try
            {
                masterDB.CreateTableAsync<MasterData>().Wait();
            }
            catch (Exception ex)
            {
                if (ex.InnerException is SQLiteException)
                {
                    SafeCloseAsync(masterDB);
                    SetConnectFailed(ex.InnerException);
                    return false;
                }
                throw;
            }

            try
            {
                Task<MasterData> readTask = masterDB.Table<MasterData>().FirstOrDefaultAsync();
                if (readTask != null)
                {
                    readTask.Wait();
                    // Copying the stored Id onto data turns the write into an update of that row,
                    // so repeated saves keep a single row. No row, or a stored Id of 0, falls
                    // through to the insert.
                    if (readTask.Result != null && readTask.Result.Id > 0)
                    {
                        data.Id = readTask.Result.Id;
                        masterDB.UpdateAsync(data).Wait();
                        LastConnectResult = ConnectDbResult.Success;
                        return true;
                    }
                }

                masterDB.InsertAsync(data).Wait();
                // LastConnectError is not cleared on this path, so an exception from an earlier
                // failure can remain visible alongside Success.
                LastConnectResult = ConnectDbResult.Success;
                return true;
            }
            finally
            {
                SafeCloseAsync(masterDB);
            }
        }

        /// <summary>
        /// Returns true only if some MasterData row has a MasterPwd equal to password. The three
        /// false outcomes differ in LastConnectResult: Locked for a v2 store; OpenFailed when the
        /// query cannot run, for example when the table was never created (nothing here creates
        /// it); and Success when the query ran but nothing matched.
        /// </summary>
        public bool CheckMasterData(string password)
        {
            if (IsVaultV2Present())
            {
                // v2: таблицы мастер-пароля v1 нет, проверка здесь невозможна.
                LastConnectResult = ConnectDbResult.Locked;
                LastConnectError = null;
                return false;
            }

            SQLiteAsyncConnection masterDB = new SQLiteAsyncConnection(new SQLiteConnectionString(GetDatabasePath(m_standartNames[0]), true));
            try
            {
                Task<MasterData> readTask = masterDB.Table<MasterData>().Where((MasterData p) => p.MasterPwd == password).FirstOrDefaultAsync();
                if (readTask != null)
                {
                    readTask.Wait();
                    if (readTask.Result != null && readTask.Result.Id > 0)
                    {
                        LastConnectResult = ConnectDbResult.Success;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException is SQLiteException)
                {
                    SetConnectFailed(ex.InnerException);
                    return false;
                }
                throw;
            }
            finally
            {
                SafeCloseAsync(masterDB);
            }

            LastConnectResult = ConnectDbResult.Success;
            return false;
        }

        /// <summary>
        /// Wipes the v1 store. It empties every table on whichever connections are open, closes
        /// them, deletes the data and settings files, then empties MasterData so that later
        /// IsEnableMasterDB and ConnectDB calls report NotInitialized. Only the v1 names from
        /// m_standartNames are used; the v2 header, data and settings files are not deleted here.
        /// </summary>
        public async Task ResetMasterPasswordAsync()
        {
            if (m_database != null)
            {
                // Because the rows are emptied first, the data is gone even when a file deletion
                // below fails silently.
                await m_database.DeleteAllAsync<Item>();
                await m_database.DeleteAllAsync<CreditCard>();
                await m_database.DeleteAllAsync<TOTPItem>();
                await m_database.DeleteAllAsync<DiscountCard>();
                await m_database.DeleteAllAsync<DocumentItem>();
                await m_database.DeleteAllAsync<Category>();
            }
            if (m_databaseSettings != null)
            {
                await m_databaseSettings.DeleteAllAsync<SettingsData>();
            }

            CloseDB();
            // Collection and pending finalizers run after CloseDB and before File.Delete, so
            // unreferenced connection objects can release their file handles first.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try
            {
                // A failure deleting either file is ignored, and a failure on the first file skips
                // the second.
                File.Delete(GetDatabasePath(m_standartNames[1]));
                File.Delete(GetDatabasePath(m_standartNames[2]));
            }
            catch
            {
            }

            // A fresh connection to the master file is opened just for this delete. If the
            // MasterData table does not exist, DeleteAllAsync throws to the caller after the data
            // files are already gone.
            SQLiteConnectionString databaseString = new SQLiteConnectionString(GetDatabasePath(m_standartNames[0]), true);
            SQLiteAsyncConnection masterDB = new SQLiteAsyncConnection(databaseString);
            await masterDB.DeleteAllAsync<MasterData>();
            await masterDB.CloseAsync();
            // The result is set to NotInitialized directly, without another connect.
            LastConnectResult = ConnectDbResult.NotInitialized;
            LastConnectError = null;
        }

        /// <summary>
        /// Returns the first MasterData row's password, or an empty string when the table is empty.
        /// A row with a null MasterPwd returns null; both callers treat null and empty alike
        /// through IsNullOrEmpty.
        /// </summary>
        private string GetMasterPwd(SQLiteAsyncConnection masterDB)
        {
            Task<MasterData> readTask = masterDB.Table<MasterData>().FirstOrDefaultAsync();
            if (readTask != null)
            {
                readTask.Wait();
                if (readTask.Result != null)
                {
                    return readTask.Result.MasterPwd;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Null can mean three things: a v2 store (Locked), an empty table (Success) or a SQLite
        /// error (OpenFailed). Callers must read LastConnectResult to tell these apart.
        /// </summary>
        public async Task<MasterData> GetMasterData()
        {
            if (IsVaultV2Present())
            {
                // v2: мастер-данных в открытом виде нет.
                LastConnectResult = ConnectDbResult.Locked;
                LastConnectError = null;
                return null;
            }

            SQLiteConnectionString databaseString = new SQLiteConnectionString(GetDatabasePath(m_standartNames[0]), true);
            SQLiteAsyncConnection masterDB = new SQLiteAsyncConnection(databaseString);
            try
            {
                MasterData result = await masterDB.Table<MasterData>().FirstOrDefaultAsync();
                LastConnectResult = ConnectDbResult.Success;
                return result;
            }
            catch (SQLiteException ex)
            {
                // Awaiting rethrows the SQLite exception itself rather than an AggregateException,
                // so it is caught by type here instead of through InnerException.
                SetConnectFailed(ex);
                return null;
            }
            finally
            {
                try
                {
                    await masterDB.CloseAsync();
                }
                catch
                {
                    // Уже распознанное состояние должно остаться в LastConnectResult.
                }
            }
        }

        // ОБЩИЕ ЗАПИСИ
        public async Task<int> AddItemAsync(Item item, bool bCheck)
        {
            // Connects on demand; 0 means either no connection (see LastConnectResult) or nothing
            // inserted. With bCheck true, any GUID already on the item is replaced with a new one
            // and the three dates get the current UTC time. With bCheck false, the item is stored
            // exactly as given.
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                item.GUID = Guid.NewGuid().ToString();
                item.DateCreate = DateTime.UtcNow;
                item.DateModify = DateTime.UtcNow;
                item.DatePasswordModify = DateTime.UtcNow;
            }

            // sqlite-net returns the number of rows inserted here, not the new Id.
            return await m_database.InsertAsync(item);
        }

        /// <summary>
        /// With bCheck true, the stored row is looked up by GUID so the passwords can be compared
        /// ordinally. A changed password also refreshes DatePasswordModify, while an equal one
        /// keeps the caller's value. Example: stored "abc" and edited "Abc" differ ordinally, so
        /// both DatePasswordModify and DateModify are stamped.
        /// </summary>
        public async Task<int> UpdateItemAsync(Item item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                // GetItemAsync reads the row still in the database, so the comparison sees the
                // value from before this update.
                Item oldItem = await GetItemAsync(item.GUID);
                if (string.CompareOrdinal(item.Password, oldItem.Password) != 0)
                {
                    item.DatePasswordModify = DateTime.UtcNow;
                }

                item.DateModify = DateTime.UtcNow;
            }

            // UpdateAsync matches rows by primary key Id, not by GUID; it returns 0 when no row
            // has that Id.
            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// Soft delete: the row stays, marked with the Delete flag and a new DateModify. The passed
        /// object is changed in place as well.
        /// </summary>
        public async Task<int> DeleteItemAsync(Item item)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            item.DateModify = DateTime.UtcNow;
            item.Flag = (int)ERecordFlag.Delete;

            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// Dispatches on the runtime type, testing in the order Item, CreditCard, TOTPItem,
        /// DiscountCard, DocumentItem. The first match wins, and any other BaseItem returns 0
        /// without connecting.
        /// </summary>
        public async Task<int> SaveItemAsync(BaseItem item)
        {
            if (item is Item)
            {
                return await SaveItemAsync((Item)(object)item);
            }
            if (item is CreditCard)
            {
                return await SaveItemAsync((CreditCard)(object)item);
            }
            if (item is TOTPItem)
            {
                return await SaveItemAsync((TOTPItem)(object)item);
            }
            if (item is DiscountCard)
            {
                return await SaveItemAsync((DiscountCard)(object)item);
            }
            if (item is DocumentItem)
            {
                return await SaveItemAsync((DocumentItem)(object)item);
            }
            return 0;
        }

        /// <summary>
        /// An Id of 0 means the item was never inserted, so it is added with a new GUID and dates.
        /// Any other Id updates the existing row with stamping enabled.
        /// </summary>
        public async Task<int> SaveItemAsync(Item item)
        {
            if (item.Id != 0)
            {
                return await UpdateItemAsync(item, bCheck: true);
            }
            return await AddItemAsync(item, bCheck: true);
        }

        /// <summary>
        /// Same Id-based choice as for Item, routed to the CreditCard overloads.
        /// </summary>
        public async Task<int> SaveItemAsync(CreditCard item)
        {
            if (item.Id != 0)
            {
                return await UpdateItemAsync(item, bCheck: true);
            }
            return await AddItemAsync(item, bCheck: true);
        }

        /// <summary>
        /// Same Id-based choice as for Item, routed to the TOTPItem overloads.
        /// </summary>
        public async Task<int> SaveItemAsync(TOTPItem item)
        {
            if (item.Id != 0)
            {
                return await UpdateItemAsync(item, bCheck: true);
            }
            return await AddItemAsync(item, bCheck: true);
        }

        /// <summary>
        /// Same Id-based choice as for Item, routed to the DiscountCard overloads, which also raise
        /// DiscountCardsChanged.
        /// </summary>
        public async Task<int> SaveItemAsync(DiscountCard item)
        {
            if (item.Id != 0)
            {
                return await UpdateItemAsync(item, bCheck: true);
            }
            return await AddItemAsync(item, bCheck: true);
        }

        /// <summary>
        /// Looks up by GUID and returns the first match, soft-deleted rows included. Null is
        /// returned both when nothing matches and when no connection could be made.
        /// </summary>
        public async Task<Item> GetItemAsync(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            Item item = await m_database.Table<Item>().Where((Item p) => p.GUID == guid).FirstOrDefaultAsync();
            return item;
        }

        /// <summary>
        /// Returns every Item row, soft-deleted ones included, or null (not an empty list) when
        /// there is no connection.
        /// </summary>
        public async Task<IEnumerable<Item>> GetItemsAsync(bool forceRefresh = false)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<Item> result = await m_database.Table<Item>().ToListAsync();
            return result;
        }

        public async Task<IEnumerable<Item>> GetItemsQueryAsync(string query)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<Item> result = await (from p in m_database.Table<Item>()
                                       where p.DateModify != DateTime.MinValue && p.Flag != (int)ERecordFlag.Delete && ((!string.IsNullOrEmpty(p.Text) && p.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Email) && p.Email.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.WebSite) && p.WebSite.Contains(query)) || (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(query)))
                                       select p).ToListAsync();
            return result;
        }

        // БАНК.КАРТЫ
        public async Task<int> AddItemAsync(CreditCard item, bool bCheck)
        {
            // Like the Item insert, but without DatePasswordModify: bCheck true replaces the GUID
            // and sets DateCreate and DateModify.
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                item.GUID = Guid.NewGuid().ToString();
                item.DateCreate = DateTime.UtcNow;
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.InsertAsync(item);
        }

        /// <summary>
        /// Only DateModify is stamped. Unlike the Item update, there is no extra read and no
        /// password comparison.
        /// </summary>
        public async Task<int> UpdateItemAsync(CreditCard item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            if (bCheck)
            {
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// Soft delete, as for Item: the flag and DateModify change, and the row and the passed
        /// object keep everything else.
        /// </summary>
        public async Task<int> DeleteItemAsync(CreditCard item)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            item.DateModify = DateTime.UtcNow;
            item.Flag = (int)ERecordFlag.Delete;

            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// First CreditCard with this GUID, soft-deleted or not; null also means no connection.
        /// </summary>
        public async Task<CreditCard> GetCreditCardAsync(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            CreditCard item = await m_database.Table<CreditCard>().Where((CreditCard p) => p.GUID == guid).FirstOrDefaultAsync();
            return item;
        }

        /// <summary>
        /// All CreditCard rows including soft-deleted ones; null when there is no connection.
        /// </summary>
        public async Task<IEnumerable<CreditCard>> GetCreditCardsAsync(bool forceRefresh = false)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<CreditCard> result = await m_database.Table<CreditCard>().ToListAsync();
            return result;
        }

        /// <summary>
        /// Unlike the Item query, rows are dropped only when DateModify is MinValue and Flag is not
        /// tested, so soft-deleted cards can be returned. Text and CardholderName match anywhere
        /// ignoring case, CardNumber only as a prefix, and Note1 case-sensitively.
        /// </summary>
        public async Task<IEnumerable<CreditCard>> GetCreditCardsQueryAsync(string query)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<CreditCard> result = await (from p in m_database.Table<CreditCard>()
                                             where p.DateModify != DateTime.MinValue && ((!string.IsNullOrEmpty(p.Text) && p.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.CardholderName) && p.CardholderName.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.CardNumber) && p.CardNumber.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(query)))
                                             select p).ToListAsync();
            return result;
        }

        // TOTP
        public async Task<int> AddItemAsync(TOTPItem item, bool bCheck)
        {
            // Same stamping as the card insert: bCheck true gives a new GUID plus DateCreate and
            // DateModify.
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                item.GUID = Guid.NewGuid().ToString();
                item.DateCreate = DateTime.UtcNow;
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.InsertAsync(item);
        }

        /// <summary>
        /// Only DateModify is stamped, and the row is matched by Id.
        /// </summary>
        public async Task<int> UpdateItemAsync(TOTPItem item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            if (bCheck)
            {
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// Soft delete by flag and DateModify; the row stays in the table.
        /// </summary>
        public async Task<int> DeleteItemAsync(TOTPItem item)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            item.DateModify = DateTime.UtcNow;
            item.Flag = (int)ERecordFlag.Delete;

            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// First TOTPItem with this GUID, soft-deleted or not; null also means no connection.
        /// </summary>
        public async Task<TOTPItem> GetTOTPItemAsync(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            TOTPItem item = await m_database.Table<TOTPItem>().Where((TOTPItem p) => p.GUID == guid).FirstOrDefaultAsync();
            return item;
        }

        /// <summary>
        /// All TOTP rows unfiltered and unordered, unlike GetActiveTotpItemsAsync.
        /// </summary>
        public async Task<IEnumerable<TOTPItem>> GetTOTPItemsAsync(bool forceRefresh = false)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }

            List<TOTPItem> result = await m_database.Table<TOTPItem>().ToListAsync();
            return result;
        }

        /// <summary>
        /// Matches Text or Issuer anywhere ignoring case, or Note1 case-sensitively. As with cards,
        /// only the DateModify test filters, so soft-deleted entries can appear.
        /// </summary>
        public async Task<IEnumerable<TOTPItem>> GetTOTPItemsQueryAsync(string query)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<TOTPItem> result = await (from p in m_database.Table<TOTPItem>()
                                           where p.DateModify != DateTime.MinValue && ((!string.IsNullOrEmpty(p.Text) && p.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Issuer) && p.Issuer.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(query)))
                                           select p).ToListAsync();
            return result;
        }

        // ДИСК.КАРТЫ
        public async Task<int> AddItemAsync(DiscountCard item, bool bCheck)
        {
            // DiscountCardsChanged is raised only after a row was actually inserted, and not at
            // all when connecting fails.
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                item.GUID = Guid.NewGuid().ToString();
                item.DateCreate = DateTime.UtcNow;
                item.DateModify = DateTime.UtcNow;
            }
            int num = await m_database.InsertAsync(item);
            if (num > 0)
            {
                this.DiscountCardsChanged?.Invoke(this, EventArgs.Empty);
            }

            return num;
        }

        /// <summary>
        /// The event is raised only when a row with this card's Id was updated.
        /// </summary>
        public async Task<int> UpdateItemAsync(DiscountCard item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            if (bCheck)
            {
                item.DateModify = DateTime.UtcNow;
            }
            int num = await m_database.UpdateAsync(item);
            if (num > 0)
            {
                this.DiscountCardsChanged?.Invoke(this, EventArgs.Empty);
            }
            return num;
        }

        /// <summary>
        /// Soft delete that raises DiscountCardsChanged only when a row was changed.
        /// </summary>
        public async Task<int> DeleteItemAsync(DiscountCard item)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            item.DateModify = DateTime.UtcNow;
            item.Flag = (int)ERecordFlag.Delete;
            int num = await m_database.UpdateAsync(item);
            if (num > 0)
            {
                this.DiscountCardsChanged?.Invoke(this, EventArgs.Empty);
            }
            return num;
        }

        /// <summary>
        /// First DiscountCard with this GUID, soft-deleted or not; null also means no connection.
        /// </summary>
        public async Task<DiscountCard> GetDiscountCardAsync(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            DiscountCard item = await m_database.Table<DiscountCard>().Where((DiscountCard p) => p.GUID == guid).FirstOrDefaultAsync();
            return item;
        }

        /// <summary>
        /// All DiscountCard rows including soft-deleted ones; null when there is no connection.
        /// </summary>
        public async Task<IEnumerable<DiscountCard>> GetDiscountCardsAsync(bool forceRefresh = false)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<DiscountCard> result = await m_database.Table<DiscountCard>().ToListAsync();
            return result;
        }

        /// <summary>
        /// Text and StoreId match anywhere ignoring case, CardNumber only as a prefix, and Note1
        /// case-sensitively. Flag is not tested, so soft-deleted cards can appear.
        /// </summary>
        public async Task<IEnumerable<DiscountCard>> GetDiscountCardsQueryAsync(string query)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<DiscountCard> result = await (from p in m_database.Table<DiscountCard>()
                                               where p.DateModify != DateTime.MinValue && ((!string.IsNullOrEmpty(p.Text) && p.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.StoreId) && p.StoreId.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.CardNumber) && p.CardNumber.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(query)))
                                               select p).ToListAsync();
            return result;
        }

        // ДОКУМЕНТЫ
        public async Task<int> SaveItemAsync(DocumentItem item)
        {
            // Same Id-based choice as for Item, routed to the DocumentItem overloads.
            if (item.Id != 0)
            {
                return await UpdateItemAsync(item, bCheck: true);
            }
            return await AddItemAsync(item, bCheck: true);
        }

        /// <summary>
        /// Same stamping as the other record inserts when bCheck is true.
        /// </summary>
        public async Task<int> AddItemAsync(DocumentItem item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                item.GUID = Guid.NewGuid().ToString();
                item.DateCreate = DateTime.UtcNow;
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.InsertAsync(item);
        }

        /// <summary>
        /// Only DateModify is stamped, and the row is matched by Id.
        /// </summary>
        public async Task<int> UpdateItemAsync(DocumentItem item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            if (bCheck)
            {
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// Soft delete by flag and DateModify.
        /// </summary>
        public async Task<int> DeleteItemAsync(DocumentItem item)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            item.DateModify = DateTime.UtcNow;
            item.Flag = (int)ERecordFlag.Delete;

            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// First DocumentItem with this GUID, soft-deleted or not; null also means no connection.
        /// </summary>
        public async Task<DocumentItem> GetDocumentAsync(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            DocumentItem item = await m_database.Table<DocumentItem>().Where((DocumentItem p) => p.GUID == guid).FirstOrDefaultAsync();
            return item;
        }

        /// <summary>
        /// All DocumentItem rows including soft-deleted ones; null when there is no connection.
        /// </summary>
        public async Task<IEnumerable<DocumentItem>> GetDocumentsAsync(bool forceRefresh = false)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }

            List<DocumentItem> result = await m_database.Table<DocumentItem>().ToListAsync();
            return result;
        }

        /// <summary>
        /// Series and Number match only as case-insensitive prefixes, Text and FullName anywhere
        /// ignoring case, and Note1 case-sensitively. Flag is not tested.
        /// </summary>
        public async Task<IEnumerable<DocumentItem>> GetDocumentsQueryAsync(string query)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<DocumentItem> result = await (from p in m_database.Table<DocumentItem>()
                                               where p.DateModify != DateTime.MinValue && ((!string.IsNullOrEmpty(p.Text) && p.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.FullName) && p.FullName.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Number) && p.Number.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Series) && p.Series.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(query)))
                                               select p).ToListAsync();
            return result;
        }

        // КАТЕГОРИИ
        private void AddDefaultCategory()
        {
            // Runs during connect, after the connection field is assigned. Each of the four
            // standard categories is looked up by its fixed GUID and inserted only if absent, so
            // reconnecting never duplicates them. A row removed from the table is recreated on the
            // next connect; a soft-deleted one is not, because its row still exists.
            if (m_database == null)
            {
                return;
            }
            if (m_database.Table<Category>().Where((Category p) => p.GUID == guidStandartCategory1).FirstOrDefaultAsync().Result == null)
            {
                // Color holds the ARGB value as unsigned. FromArgb with three components uses
                // alpha 255, so ToArgb is negative and the cast keeps its bits. Example: 135, 169,
                // 107 becomes 0xFF87A96B.
                Category item = new Category
                {
                    GUID = GuidCategoryAll,
                    Name = CategoryNameAll,
                    Flag = (int)ERecordFlag.Standart,
                    Color = (uint)System.Drawing.Color.FromArgb(135, 169, 107).ToArgb(),
                    DateCreate = DateTime.UtcNow,
                    DateModify = DateTime.UtcNow
                };
                m_database.InsertAsync(item).Wait();
            }
            if (m_database.Table<Category>().Where((Category p) => p.GUID == guidStandartCategory2).FirstOrDefaultAsync().Result == null)
            {
                Category item2 = new Category
                {
                    GUID = GuidCategoryCard,
                    Name = CategoryNameCards,
                    Flag = (int)ERecordFlag.Standart,
                    Color = (uint)System.Drawing.Color.FromArgb(238, 180, 34).ToArgb(),
                    DateCreate = DateTime.UtcNow,
                    DateModify = DateTime.UtcNow
                };
                m_database.InsertAsync(item2).Wait();
            }
            if (m_database.Table<Category>().Where((Category p) => p.GUID == guidStandartCategory3).FirstOrDefaultAsync().Result == null)
            {
                Category item3 = new Category
                {
                    GUID = GuidCategoryDiscountCard,
                    Name = CategoryNameDiscountCards,
                    Flag = (int)ERecordFlag.Standart,
                    Color = (uint)System.Drawing.Color.FromArgb(106, 168, 79).ToArgb(),
                    DateCreate = DateTime.UtcNow,
                    DateModify = DateTime.UtcNow
                };
                m_database.InsertAsync(item3).Wait();
            }
            if (m_database.Table<Category>().Where((Category p) => p.GUID == guidStandartCategory4).FirstOrDefaultAsync().Result == null)
            {
                Category item4 = new Category
                {
                    GUID = GuidCategoryDocument,
                    Name = CategoryNameDocuments,
                    Flag = (int)ERecordFlag.Standart,
                    Color = (uint)System.Drawing.Color.FromArgb(66, 133, 244).ToArgb(),
                    DateCreate = DateTime.UtcNow,
                    DateModify = DateTime.UtcNow
                };
                m_database.InsertAsync(item4).Wait();
            }
        }

        /// <summary>
        /// A plain insert. Unlike AddSectionAsync, bCheck false keeps the caller's GUID and dates,
        /// and the result is a row count rather than a SectionAddResult.
        /// </summary>
        public async Task<int> AddCategoryAsync(Category item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            if (bCheck)
            {
                item.GUID = Guid.NewGuid().ToString();
                item.DateCreate = DateTime.UtcNow;
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.InsertAsync(item);
        }

        /// <summary>
        /// Matched by Id with no standard-category or deletion check, unlike
        /// UpdateSectionIfActiveAsync.
        /// </summary>
        public async Task<int> UpdateCategoryAsync(Category item, bool bCheck)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            if (bCheck)
            {
                item.DateModify = DateTime.UtcNow;
            }
            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// Soft-deletes the category by flag only. Items pointing at it keep their CategoryGUID.
        /// </summary>
        public async Task<int> DeleteCategoryAsync(Category item)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }

            item.DateModify = DateTime.UtcNow;
            item.Flag = (int)ERecordFlag.Delete;

            return await m_database.UpdateAsync(item);
        }

        /// <summary>
        /// First Category with this GUID, including soft-deleted and standard ones.
        /// </summary>
        public async Task<Category> GetCategoryAsync(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            Category item = await m_database.Table<Category>().Where((Category p) => p.GUID == guid).FirstOrDefaultAsync();
            return item;
        }

        /// <summary>
        /// All Category rows, soft-deleted ones included; null when there is no connection.
        /// </summary>
        public async Task<IEnumerable<Category>> GetCategoriesAsync(bool forceRefresh = false)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }

            List<Category> result = await m_database.Table<Category>().ToListAsync();
            return result;
        }

        /// <summary>
        /// Only the Delete flag filters categories, matching the Category overload of
        /// IsNotDeletedItem. Name matches anywhere ignoring case, and Note1 case-sensitively.
        /// </summary>
        public async Task<IEnumerable<Category>> GetCategoriesQueryAsync(string query)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }
            List<Category> result = await (from p in m_database.Table<Category>()
                                           where p.Flag != (int)ERecordFlag.Delete && ((!string.IsNullOrEmpty(p.Name) && p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrEmpty(p.Note1) && p.Note1.Contains(query)))
                                           select p).ToListAsync();
            return result;
        }

        /// <summary>
        /// A record counts as deleted if it is flagged Delete or if its DateModify is still
        /// MinValue. Example: a non-Delete flag with a MinValue date gives true, a Delete flag
        /// gives true whatever the date, and a non-Delete flag with a real date gives false.
        /// </summary>
        public static bool IsDeletedItem(BaseItem item)
        {
            if (item.Flag != (int)ERecordFlag.Delete)
            {
                return item.DateModify == DateTime.MinValue;
            }
            return true;
        }

        /// <summary>
        /// Plain negation, so never-stamped records count as deleted here too.
        /// </summary>
        public static bool IsNotDeletedItem(BaseItem item)
        {
            return !IsDeletedItem(item);
        }

        /// <summary>
        /// Categories ignore DateModify; only the Delete flag counts.
        /// </summary>
        public static bool IsNotDeletedItem(Category item)
        {
            return item.Flag != (int)ERecordFlag.Delete;
        }

        /// <summary>
        /// Maps the fixed category GUIDs to tables. The card, discount-card and document GUIDs
        /// count their own tables, the "all" GUID counts every active Item, and any other GUID
        /// counts active Items whose CategoryGUID equals it exactly. Whole tables are loaded and
        /// filtered in memory. Returns 0 with no connection.
        /// </summary>
        public async Task<int> GetCountItemsForCategory(string guid)
        {
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return 0;
            }
            if (guid == GuidCategoryCard)
            {
                return (await m_database.Table<CreditCard>().ToListAsync()).Where((CreditCard p) => IsNotDeletedItem(p)).Count();
            }
            if (guid == GuidCategoryDiscountCard)
            {
                return (await m_database.Table<DiscountCard>().ToListAsync()).Where((DiscountCard p) => IsNotDeletedItem(p)).Count();
            }
            if (guid == GuidCategoryDocument)
            {
                return (await m_database.Table<DocumentItem>().ToListAsync()).Where((DocumentItem p) => IsNotDeletedItem(p)).Count();
            }
            if (guid == GuidCategoryAll)
            {
                return (await m_database.Table<Item>().ToListAsync()).Where((Item p) => IsNotDeletedItem(p)).Count();
            }
            return (await m_database.Table<Item>().ToListAsync()).Where((Item p) => IsNotDeletedItem(p) && p.CategoryGUID.Equals(guid)).Count();
        }

        // НАСТРОЙКИ
        public async Task<int> SaveSettingsDataAsync(SettingsData data)
        {
            // Keeps a single settings row: an existing row lends its Id so that data overwrites
            // it, otherwise data is inserted. Returns the affected row count, or 0 without a
            // settings connection.
            if (!ConnectDB(m_standartNames) || m_databaseSettings == null)
            {
                return 0;
            }
            SettingsData settingsData = await m_databaseSettings.Table<SettingsData>().FirstOrDefaultAsync();
            if (settingsData != null && settingsData.Id > 0)
            {
                data.Id = settingsData.Id;
                return await m_databaseSettings.UpdateAsync(data);
            }
            else
            {
                return await m_databaseSettings.InsertAsync(data);
            }
        }

        /// <summary>
        /// Never returns null. With no connection, or no stored row, a new SettingsData with its
        /// own defaults is returned, and it is not saved.
        /// </summary>
        public SettingsData GetSettingsData()
        {
            if (!ConnectDB(m_standartNames) || m_databaseSettings == null)
            {
                return new SettingsData();
            }
            Task<SettingsData> readTask = m_databaseSettings.Table<SettingsData>().FirstOrDefaultAsync();
            if (readTask != null)
            {
                readTask.Wait();
                if (readTask.Result != null && readTask.Result.Id > 0)
                {
                    return readTask.Result;
                }
            }
            return new SettingsData();
        }

        /// <summary>
        /// True if any settings row has a PIN equal to pin. False covers both a wrong PIN and a
        /// missing connection.
        /// </summary>
        public bool CheckPIN(string pin)
        {
            if (!ConnectDB(m_standartNames) || m_databaseSettings == null)
            {
                return false;
            }
            Task<SettingsData> readTask = m_databaseSettings.Table<SettingsData>().Where((SettingsData p) => p.PIN == pin).FirstOrDefaultAsync();
            if (readTask != null)
            {
                readTask.Wait();
                if (readTask.Result != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when a row exists and its PIN is neither null nor empty.
        /// </summary>
        public bool IsExistsPIN()
        {
            if (!ConnectDB(m_standartNames) || m_databaseSettings == null)
            {
                return false;
            }
            Task<SettingsData> readTask = m_databaseSettings.Table<SettingsData>().FirstOrDefaultAsync();
            if (readTask != null)
            {
                readTask.Wait();
                if (readTask.Result != null && !string.IsNullOrEmpty(readTask.Result.PIN))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// No connection gives false, but a connected store with no settings row gives true, so the
        /// PIN counts as enabled until settings are saved.
        /// </summary>
        public bool IsEnablePIN()
        {
            if (!ConnectDB(m_standartNames) || m_databaseSettings == null)
            {
                return false;
            }
            Task<SettingsData> readTask = m_databaseSettings.Table<SettingsData>().FirstOrDefaultAsync();
            if (readTask != null)
            {
                readTask.Wait();
                if (readTask.Result != null)
                {
                    return readTask.Result.IsEnabledPIN;
                }
            }
            return true;
        }

        /// <summary>
        /// Same defaults as IsEnablePIN: false without a connection, true when the settings table
        /// is empty.
        /// </summary>
        public bool IsEnableFinger()
        {
            if (!ConnectDB(m_standartNames) || m_databaseSettings == null)
            {
                return false;
            }
            Task<SettingsData> readTask = m_databaseSettings.Table<SettingsData>().FirstOrDefaultAsync();
            if (readTask != null)
            {
                readTask.Wait();
                if (readTask.Result != null)
                {
                    return readTask.Result.IsEnabledFinger;
                }
            }
            return true;
        }

        /// <summary>
        /// Tells whether the store is initialised. A v2 header alone counts as initialised, with
        /// Success. For v1, the master file is opened (and created if missing), and the result is
        /// true only when a non-empty master password is stored.
        /// </summary>
        public bool IsEnableMasterDB()
        {
            if (IsVaultV2Present())
            {
                LastConnectResult = ConnectDbResult.Success;
                LastConnectError = null;
                return true;
            }

            SQLiteConnectionString databaseString = new SQLiteConnectionString(GetDatabasePath(m_standartNames[0]), true);
            SQLiteAsyncConnection masterDB = new SQLiteAsyncConnection(databaseString);
            string password;
            try
            {
                masterDB.CreateTableAsync<MasterData>().Wait();
            }
            catch (Exception ex)
            {
                if (ex.InnerException is SQLiteException)
                {
                    SafeCloseAsync(masterDB);
                    SetConnectFailed(ex.InnerException);
                    return false;
                }
                throw;
            }

            password = GetMasterPwd(masterDB);
            SafeCloseAsync(masterDB);
            LastConnectResult = (string.IsNullOrEmpty(password) ? ConnectDbResult.NotInitialized : ConnectDbResult.Success);
            return !string.IsNullOrEmpty(password);
        }

        /// <summary>
        /// Writes each record table, the master data and the settings as XML files into
        /// DatabasePath, overwriting earlier exports; soft-deleted rows are included. master.xml is
        /// skipped when GetMasterData returns null, which includes every v2 store. Any exception
        /// ends the export silently, so files written before the failure remain.
        /// </summary>
        [Obsolete("Используйте ExportBuilder/ExportContainerCodec (IMP-L09) — этот метод выгружает master.xml с данными мастер-пароля и предназначен только для отладки.")]
        public async Task ExportToXMLAsync()
        {
            try
            {
                if (!ConnectDB(m_standartNames))
                {
                    return;
                }
                IEnumerable<Item> items = await GetItemsAsync();
                IEnumerable<CreditCard> cards = await GetCreditCardsAsync();
                IEnumerable<TOTPItem> totps = await GetTOTPItemsAsync();
                IEnumerable<DiscountCard> dcards = await GetDiscountCardsAsync();
                IEnumerable<DocumentItem> documents = await GetDocumentsAsync();
                System.Xml.Serialization.XmlSerializer serializerItems = new System.Xml.Serialization.XmlSerializer(typeof(List<Item>));
                using (FileStream itemsFileStream = new FileStream(GetDatabasePath("items.xml"), FileMode.Create))
                {
                    serializerItems.Serialize(itemsFileStream, items.ToList());
                }
                System.Xml.Serialization.XmlSerializer serializerCards = new System.Xml.Serialization.XmlSerializer(typeof(List<CreditCard>));
                using (FileStream cardsFileStream = new FileStream(GetDatabasePath("cards.xml"), FileMode.Create))
                {
                    serializerCards.Serialize(cardsFileStream, cards.ToList());
                }
                System.Xml.Serialization.XmlSerializer serializerTOTPs = new System.Xml.Serialization.XmlSerializer(typeof(List<TOTPItem>));
                using (FileStream totpsFileStream = new FileStream(GetDatabasePath("totp.xml"), FileMode.Create))
                {
                    serializerTOTPs.Serialize(totpsFileStream, totps.ToList());
                }
                System.Xml.Serialization.XmlSerializer serializerDiscountCards = new System.Xml.Serialization.XmlSerializer(typeof(List<DiscountCard>));
                using (FileStream dcardsFileStream = new FileStream(GetDatabasePath("discountcards.xml"), FileMode.Create))
                {
                    serializerDiscountCards.Serialize(dcardsFileStream, dcards.ToList());
                }
                System.Xml.Serialization.XmlSerializer serializerDocuments = new System.Xml.Serialization.XmlSerializer(typeof(List<DocumentItem>));
                using (FileStream documentsFileStream = new FileStream(GetDatabasePath("documents.xml"), FileMode.Create))
                {
                    serializerDocuments.Serialize(documentsFileStream, documents.ToList());
                }
                MasterData masterData = await GetMasterData();
                if (masterData != null)
                {
                    System.Xml.Serialization.XmlSerializer serializerMaster = new System.Xml.Serialization.XmlSerializer(typeof(MasterData));
                    using (FileStream masterFileStream = new FileStream(GetDatabasePath("master.xml"), FileMode.Create))
                    {
                        serializerMaster.Serialize(masterFileStream, masterData);
                    }
                }
                // GetSettingsData never returns null, so settings.xml is always written once this
                // point is reached.
                SettingsData settingsData = GetSettingsData();
                System.Xml.Serialization.XmlSerializer serializerSettings = new System.Xml.Serialization.XmlSerializer(typeof(SettingsData));
                using (FileStream settingsFileStream = new FileStream(GetDatabasePath("settings.xml"), FileMode.Create))
                {
                    serializerSettings.Serialize(settingsFileStream, settingsData);
                }
            }
            catch (Exception)
            {
                // Ошибки выгрузки игнорируются.
            }
        }

        // SERVICES
        public event EventHandler DiscountCardsChanged;

        /// <summary>
        /// Обновляет дисконтную карту, только если запись с тем же GUID существует и не удалена;
        /// проверка и запись выполняются в одной транзакции. DiscountCardsChanged публикуется
        /// только при фактическом обновлении.
        /// </summary>
        public async Task<RecordUpdateResult> UpdateDiscountCardIfActiveAsync(DiscountCard edited)
        {
            // The card is found by GUID inside the transaction, not by Id. Only the fields
            // assigned below are copied from edited, so Flag, DateCreate, Note1 and any other
            // field not listed keep their stored values.
            if (edited == null || string.IsNullOrEmpty(edited.GUID) || !ConnectDB(m_standartNames) || m_database == null)
            {
                return RecordUpdateResult.Failed;
            }

            RecordUpdateResult result = RecordUpdateResult.Failed;
            bool wasUpdated = false;
            try
            {
                // result and wasUpdated are set inside the lambda. If the hook or the write
                // throws, the transaction rolls back and the catch returns Failed, overriding
                // whatever the lambda had already set.
                await m_database.RunInTransactionAsync(conn =>
                {
                    DiscountCard actual = conn.Table<DiscountCard>().Where(c => c.GUID == edited.GUID).FirstOrDefault();
                    if (actual == null)
                    {
                        result = RecordUpdateResult.NotFound;
                        return;
                    }

                    if (IsDeletedItem(actual))
                    {
                        result = RecordUpdateResult.DeletedElsewhere;
                        return;
                    }

                    // The test hook runs after both checks and before any field changes, so a
                    // failure injected here leaves the stored card as it was.
                    RecordWriteFaultHook?.Invoke(1);
                    actual.Text = edited.Text;
                    actual.CardNumber = edited.CardNumber;
                    actual.Symbology = edited.Symbology;
                    actual.StoreId = edited.StoreId;
                    actual.BarcodeImage = edited.BarcodeImage;
                    actual.CardPhoto = edited.CardPhoto;
                    actual.CardPhotoSource = edited.CardPhotoSource;
                    actual.Color = edited.Color;
                    actual.DateModify = DateTime.UtcNow;
                    conn.Update(actual);
                    result = RecordUpdateResult.Updated;
                    wasUpdated = true;
                });
            }
            catch (Exception)
            {
                return RecordUpdateResult.Failed;
            }

            // The event fires only after the transaction completes and only if the write ran.
            // NotFound, DeletedElsewhere and rolled-back attempts raise nothing.
            if (wasUpdated)
            {
                DiscountCardsChanged?.Invoke(this, EventArgs.Empty);
            }

            return result;
        }

        /// <summary>
        /// Обновляет TOTP-запись, только если запись с тем же GUID существует и не удалена;
        /// проверка и запись выполняются в одной транзакции.
        /// </summary>
        public async Task<RecordUpdateResult> UpdateTotpIfActiveAsync(TOTPItem edited)
        {
            // Same check-then-write transaction as for discount cards, but with no change event.
            // Only Issuer, Text, Secret, Algorithm, Digits and Period are taken from edited.
            if (edited == null || string.IsNullOrEmpty(edited.GUID) || !ConnectDB(m_standartNames) || m_database == null)
            {
                return RecordUpdateResult.Failed;
            }

            RecordUpdateResult result = RecordUpdateResult.Failed;
            try
            {
                await m_database.RunInTransactionAsync(conn =>
                {
                    TOTPItem actual = conn.Table<TOTPItem>().Where(t => t.GUID == edited.GUID).FirstOrDefault();
                    if (actual == null)
                    {
                        result = RecordUpdateResult.NotFound;
                        return;
                    }

                    if (IsDeletedItem(actual))
                    {
                        result = RecordUpdateResult.DeletedElsewhere;
                        return;
                    }

                    RecordWriteFaultHook?.Invoke(1);
                    actual.Issuer = edited.Issuer;
                    actual.Text = edited.Text;
                    actual.Secret = edited.Secret;
                    actual.Algorithm = edited.Algorithm;
                    actual.Digits = edited.Digits;
                    actual.Period = edited.Period;
                    actual.DateModify = DateTime.UtcNow;
                    conn.Update(actual);
                    result = RecordUpdateResult.Updated;
                });
            }
            catch (Exception)
            {
                return RecordUpdateResult.Failed;
            }

            return result;
        }

        // Активные (не удалённые) TOTP-записи в порядке Id.
        public async Task<IReadOnlyList<TOTPItem>> GetActiveTotpItemsAsync()
        {
            // Unlike GetTOTPItemsAsync, this drops soft-deleted and never-stamped entries in
            // memory and sorts by Id ascending. Any read error returns null, the same as a missing
            // connection.
            if (!ConnectDB(m_standartNames) || m_database == null)
            {
                return null;
            }

            try
            {
                List<TOTPItem> items = await m_database.Table<TOTPItem>().ToListAsync();
                return items.Where(IsNotDeletedItem).OrderBy(i => i.Id).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ----------------------------------------------------
        // СЕКЦИИ (пользовательские категории)
        // ----------------------------------------------------
        public async Task<SectionAddResult> AddSectionAsync(Category section)
        {
            // Always assigns a fresh GUID and one shared timestamp to both dates, overwriting the
            // caller's values. Flag, Name, Color and the other fields are stored as passed. Any
            // insert error maps to Failed.
            if (section == null || !ConnectDB(m_standartNames) || m_database == null)
            {
                return SectionAddResult.Failed;
            }

            section.GUID = Guid.NewGuid().ToString();
            DateTime now = DateTime.UtcNow;
            section.DateCreate = now;
            section.DateModify = now;

            try
            {
                int rows = await m_database.InsertAsync(section);
                return rows > 0 ? SectionAddResult.Added : SectionAddResult.Failed;
            }
            catch (Exception)
            {
                return SectionAddResult.Failed;
            }
        }

        /// <summary>
        /// Returns the GUIDs of active Items in the category. An empty result cannot be told apart
        /// from a missing connection or a read error. The category filter runs in SQL, the deletion
        /// filter in memory, and only the Item table is searched.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetItemGuidsForCategoryAsync(string categoryGuid)
        {
            if (string.IsNullOrEmpty(categoryGuid) || !ConnectDB(m_standartNames) || m_database == null)
            {
                return Array.Empty<string>();
            }

            try
            {
                List<Item> items = await m_database.Table<Item>().Where(i => i.CategoryGUID == categoryGuid).ToListAsync();
                return items.Where(IsNotDeletedItem).Select(i => i.GUID).ToList();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        // Обновление секции в транзакции: только существующей, не удалённой и не стандартной.
        public async Task<SectionUpdateResult> UpdateSectionIfActiveAsync(string categoryGuid, string name, string note, uint color)
        {
            // Checks run in a fixed order: a missing row gives NotFound, the Delete flag gives
            // DeletedElsewhere, and a standard section per SectionRules.IsStandard gives
            // NotAllowed. Only then are Name, Note1 and Color replaced and DateModify stamped.
            // Example: a soft-deleted standard category reports DeletedElsewhere, not NotAllowed.
            if (string.IsNullOrEmpty(categoryGuid) || !ConnectDB(m_standartNames) || m_database == null)
            {
                return SectionUpdateResult.Failed;
            }

            SectionUpdateResult result = SectionUpdateResult.Failed;
            try
            {
                await m_database.RunInTransactionAsync(conn =>
                {
                    Category actual = conn.Table<Category>().Where(c => c.GUID == categoryGuid).FirstOrDefault();
                    if (actual == null)
                    {
                        result = SectionUpdateResult.NotFound;
                        return;
                    }

                    if (actual.Flag == (int)ERecordFlag.Delete)
                    {
                        result = SectionUpdateResult.DeletedElsewhere;
                        return;
                    }

                    if (SectionRules.IsStandard(actual.GUID, actual.Flag))
                    {
                        result = SectionUpdateResult.NotAllowed;
                        return;
                    }

                    // The hook receives 1 because this path performs a single write.
                    SectionWriteFaultHook?.Invoke(1);
                    actual.Name = name;
                    actual.Note1 = note;
                    actual.Color = color;
                    actual.DateModify = DateTime.UtcNow;
                    conn.Update(actual);
                    result = SectionUpdateResult.Updated;
                });
            }
            catch (Exception)
            {
                return SectionUpdateResult.Failed;
            }

            return result;
        }

        // Удаление секции в транзакции (Flag → Delete); в режиме SectionWithRecords помечаются удалёнными
        // и переданные активные записи этой секции.
        public async Task<SectionDeleteResult> DeleteSectionAsync(string categoryGuid, SectionDeleteMode mode, IReadOnlyCollection<string> recordGuids)
        {
            // A missing section and an already-deleted one both report AlreadyDeleted, so a
            // repeated call writes nothing.
            if (string.IsNullOrEmpty(categoryGuid) || !ConnectDB(m_standartNames) || m_database == null)
            {
                return SectionDeleteResult.Failed;
            }

            SectionDeleteResult result = SectionDeleteResult.Failed;
            try
            {
                await m_database.RunInTransactionAsync(conn =>
                {
                    // Example of the write numbering: with recordGuids A, B, C and B already
                    // deleted, the hook is called with 1 for the section, 2 for A and 3 for C.
                    int writeAttempt = 0;
                    Category actual = conn.Table<Category>().Where(c => c.GUID == categoryGuid).FirstOrDefault();
                    if (actual == null || actual.Flag == (int)ERecordFlag.Delete)
                    {
                        result = SectionDeleteResult.AlreadyDeleted;
                        return;
                    }

                    if (SectionRules.IsStandard(actual.GUID, actual.Flag))
                    {
                        result = SectionDeleteResult.NotAllowed;
                        return;
                    }

                    // One timestamp is shared by the section and every record it deletes, so they
                    // all carry the same DateModify.
                    DateTime stamp = DateTime.UtcNow;
                    SectionWriteFaultHook?.Invoke(++writeAttempt);
                    actual.Flag = (int)ERecordFlag.Delete;
                    actual.DateModify = stamp;
                    conn.Update(actual);

                    // Only the GUIDs passed in are touched. Items of this section that are not
                    // listed, or that are listed but now belong to another category, keep their
                    // state. In the other mode, records stay active and still point at the deleted
                    // section's GUID.
                    if (mode == SectionDeleteMode.SectionWithRecords && recordGuids != null && recordGuids.Count > 0)
                    {
                        foreach (string guid in recordGuids)
                        {
                            Item item = conn.Table<Item>().Where(i => i.GUID == guid).FirstOrDefault();
                            if (item == null || IsDeletedItem(item) || item.CategoryGUID != categoryGuid)
                            {
                                continue;
                            }

                            SectionWriteFaultHook?.Invoke(++writeAttempt);
                            item.Flag = (int)ERecordFlag.Delete;
                            item.DateModify = stamp;
                            conn.Update(item);
                        }
                    }

                    result = SectionDeleteResult.Deleted;
                });
            }
            catch (Exception)
            {
                // A throwing hook or write rolls back the section flag and every record change
                // together.
                return SectionDeleteResult.Failed;
            }

            return result;
        }

        /// <summary>
        /// Fixed identities of the four standard categories. Stored rows are matched by these exact
        /// strings, so changing one would make AddDefaultCategory insert a new row and leave the
        /// old one behind.
        /// </summary>
        private static readonly string guidStandartCategory1 = "DB54B2CE-486E-4E84-858D-E52936C86243";

        private static readonly string guidStandartCategory2 = "73A3CD61-D2A1-4910-99A0-F51BDA2B8147";

        private static readonly string guidStandartCategory3 = "21E1C877-15BD-4AE4-BB90-781EA24B54A7";

        private static readonly string guidStandartCategory4 = "0A5E4C4D-E4B1-402B-84E5-D7152DD3D6C3";
    }
}
