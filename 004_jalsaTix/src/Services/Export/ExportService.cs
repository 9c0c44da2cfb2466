using jalsaTix.ItemDataLib.Crypto;
using jalsaTix.ItemDataLib.Export;
using jalsaTix.ItemDataLib.Services;
using Microsoft.Maui.Storage;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace jalsaTix.Services.Export;

/// <summary>Сборка, шифрование и сохранение экспорта.</summary>
public sealed class ExportService
{
    private readonly UniDataStore _dataStore;

    /// <summary>Каталог временных файлов экспорта в кэше приложения.</summary>
    private const string ExportsCacheSubfolder = "exports";

    public ExportService(UniDataStore dataStore)
    {
        ArgumentNullException.ThrowIfNull(dataStore);
        _dataStore = dataStore;
    }

    /// <summary>Собирает упорядоченный контейнер из локальных данных.</summary>
    public Task<ExportContainer> BuildContainerAsync()
    {
        // With no app info available the version is empty, so the export is still built.
        var appVersion = AppInfo.Current?.VersionString ?? string.Empty;
        return ExportBuilder.BuildAsync(_dataStore, appVersion);
    }

    /// <summary>Сериализует контейнер без шифрования.</summary>
    public static byte[] SerializeDecrypted(ExportContainer container) =>
        ExportContainerCodec.SerializeDecrypted(container);

    /// <summary>Шифрует контейнер паролем экспорта в фоновом потоке.</summary>
    public static async Task<byte[]> SerializeEncryptedAsync(ExportContainer container, string exportPassword)
    {
        // The tracker scope covers the whole encryption; it ends only after the background task
        // has finished.
        using var operation = DataOperationTracker.Begin(DataOperationKind.Export);
        // Encryption runs on the thread pool so a slow password-based encryption does not block
        // the UI thread.
        return await Task.Run(() => ExportContainerCodec.Encrypt(container, exportPassword));
    }

    /// <summary>Сохраняет файл во временный каталог кэша и передаёт системному share sheet.
    /// Не требует прав на хранилище и не вызывает провайдер документов.</summary>
    public static async Task SaveAndShareAsync(string fileName, byte[] content)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentNullException.ThrowIfNull(content);

        using var operation = DataOperationTracker.Begin(DataOperationKind.Export);
        // Files go under a fixed cache subfolder so CleanupStaleExports can remove them all later
        // by deleting that one folder.
        var exportDir = Path.Combine(FileSystem.Current.CacheDirectory, ExportsCacheSubfolder);
        // CreateDirectory does nothing if the folder already exists, so repeated exports need no
        // existence check.
        Directory.CreateDirectory(exportDir);
        // The same file name overwrites the earlier file, so a second export on the same day
        // replaces the first one in the cache.
        var tempPath = Path.Combine(exportDir, fileName);
        await File.WriteAllBytesAsync(tempPath, content);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = fileName,
            File = new ShareFile(tempPath)
        });
    }

    /// <summary>Сохраняет готовый файл экспорта через платформенный провайдер документов.
    /// Не требует прав на хранилище: SAF (Android), UIDocumentPicker (iOS),
    /// файловый пикер (Windows).</summary>
    public static async Task<ExportSaveResult> SaveAsync(
        string suggestedFileName, byte[] content, CancellationToken ct)
    {
        using var operation = DataOperationTracker.Begin(DataOperationKind.Export);
        // Awaiting inside the using keeps the tracker open until the save dialog has finished.
        return await SaveCoreAsync(suggestedFileName, content, ct);
    }

    private static async Task<ExportSaveResult> SaveCoreAsync(
        string suggestedFileName, byte[] content, CancellationToken ct)
    {
        try
        {
            // The read-only stream wraps the given array directly, so the whole content stays in
            // memory during the save.
            await using var stream = new MemoryStream(content, writable: false);
            var saveResult = await FileSaver.Default.SaveAsync(suggestedFileName, stream, ct);
            // A save that fails without throwing still goes through the same classification as a
            // thrown error.
            return saveResult.IsSuccessful
                ? ExportSaveResult.Saved
                : ClassifyFailure(saveResult.Exception);
        }
        catch (OperationCanceledException)
        {
            return ExportSaveResult.Canceled;
        }
        catch (Exception exception)
        {
            return ClassifyFailure(exception);
        }
    }

    /// <summary>Предлагаемое имя файла: «<название приложения>_<дата yyyy-MM-dd>.<расширение>»,
    /// расширение передаётся без точки. Пользователь вправе сменить имя системным пикером.</summary>
    internal static string BuildSuggestedFileName(string extension)
    {
        var appName = AppInfo.Current.Name;
        // The date uses local time, so the suggested name follows the user's calendar day.
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        return $"{appName}_{date}.{extension}";
    }

    /// <summary>Удаляет каталог временных файлов экспорта из кэша.</summary>
    public static void CleanupStaleExports()
    {
        try
        {
            var exportDir = Path.Combine(FileSystem.Current.CacheDirectory, ExportsCacheSubfolder);
            if (Directory.Exists(exportDir))
                Directory.Delete(exportDir, recursive: true);
        }
        catch
        {
            // Не удалить — не страшно: повторный запуск попробует ещё раз.
        }
    }

    /// <summary>
    /// A null exception from an unsuccessful save maps to Failed. IO and access errors both become
    /// AccessDenied.
    /// </summary>
    private static ExportSaveResult ClassifyFailure(Exception? exception) => exception switch
    {
        OperationCanceledException => ExportSaveResult.Canceled,
        UnauthorizedAccessException => ExportSaveResult.AccessDenied,
        IOException => ExportSaveResult.AccessDenied,
        _ => ExportSaveResult.Failed
    };
}
