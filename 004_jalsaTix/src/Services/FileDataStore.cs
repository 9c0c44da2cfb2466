using jalsaTix.ItemDataLib.Services;
using System;
using System.IO;

namespace jalsaTix.Services;

/// <summary>
/// Provides database file paths for the vault database.
/// </summary>
public static class FileDataStore {

    private static readonly object s_lock = new();
    private static string? s_vaultDirectory;

    /// <summary>
    /// Subdirectory for vault files in unpackaged mode. In packaged mode
    /// the Windows App SDK provides its own partitioned LocalFolder.
    /// </summary>
    private const string UnpackagedVaultSubdirectory = "vault";

    public static string GetDatabasePath() => VaultDirectory;

    public static string GetDatabasePath(string filename) =>
        Path.Combine(VaultDirectory, filename);

    public static void CreateBackup(string filename) {
    }

    public static void CreateBackup() {
    }

    public static void RestoreBackup() {
    }

    public static void RestoreBackup(string filename) {
    }

    public static void UpdateDatabasePath(string filename) {
    }

    public static void UpdateDatabasePath() {
    }

    /// <summary>
    /// Returns the vault directory, resolved once and cached for the lifetime
    /// of the process.
    ///
    /// In packaged mode the directory is
    /// `ApplicationData.Current.LocalFolder.Path`.
    ///
    /// In unpackaged mode the directory is
    /// `Microsoft.Maui.Storage.FileSystem.AppDataDirectory` plus `/vault`.
    /// </summary>
    private static string VaultDirectory {
        get {
            // Double-checked lock: the path is resolved at most once, and later reads skip the
            // lock.
            if (s_vaultDirectory != null) {
                return s_vaultDirectory;
            }
            lock (s_lock) {
                if (s_vaultDirectory == null) {
                    s_vaultDirectory = ResolveVaultDirectory();
                }
                return s_vaultDirectory;
            }
        }
    }

    /// <summary>
    /// Reading Package.Current throws InvalidOperationException when the process has no package
    /// identity; that is how unpackaged mode is detected.
    /// </summary>
    private static string ResolveVaultDirectory() {
        try {
            _ = global::Windows.ApplicationModel.Package.Current;
            // AppRuntime.IsUnpackaged is set as a side effect, so it is only valid after the first
            // path lookup.
            AppRuntime.IsUnpackaged = false;
            return global::Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        } catch (InvalidOperationException) {
            AppRuntime.IsUnpackaged = true;
            string dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, UnpackagedVaultSubdirectory);
            // The unpackaged subfolder is created here; the packaged LocalFolder already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
