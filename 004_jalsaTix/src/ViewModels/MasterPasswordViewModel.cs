/*
 * Wipes the local vault on a background thread. It closes the database, calls RemoveAllWraps and
 * DeleteAllKeys, deletes the listed vault, temporary and migration files in the database
 * directory, and then clears the unlock context.
 */
namespace jalsaTix.ViewModels;

public class MasterPasswordViewModel : BaseViewModel
{
    public Task ResetVaultV2Async() =>
        Task.Run(() =>
        {
            var directory = DataStore.DatabasePath;
            DataStore.CloseDB();
            var vault = CreateSharedVaultKeyService();
            vault.RemoveAllWraps();
            SharedDeviceKeyStore.DeleteAllKeys();

            foreach (var fileName in new[]
            {
                "jalsatix4.talvetec", "jalsatix4.talvetec.tmp",
                "jalsatix5.talvetec", "jalsatix5.talvetec.tmp",
                "jalsatix6.talvetec", "jalsatix6.talvetec.tmp",
                "jalsatix.vault.migration_state",
                DataStore.StandartNames[0], DataStore.StandartNames[1], DataStore.StandartNames[2]
            })
            {
                var path = Path.Combine(directory, fileName);
                TryDeleteWithJournal(path);
            }

            SharedUnlockContext.Clear();
        });

    /// <summary>
    /// Also removes each file's -journal, -wal, -shm and .backup companions, skipping any file that
    /// is missing or cannot be deleted so the remaining ones are still removed.
    /// </summary>
    private static void TryDeleteWithJournal(string path)
    {
        foreach (var p in new[] { path, path + "-journal", path + "-wal", path + "-shm", path + ".backup" })
        {
            try
            {
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch { /* нет прав или файл занят */ }
        }
    }
}
