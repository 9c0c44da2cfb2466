/*
 * Lets the user merge a chosen export file into the data store from a popup. The constructor
 * checks once whether the bytes are an encrypted container, and that choice decides both whether
 * the password section shows and which branch the Import handler takes. On Import, the file is
 * decrypted or parsed on a background thread, then merged through ImportBuilder, and a discount
 * quick-access refresh is requested. Every outcome of Import is reported through ImportCompleted;
 * when the result is terminal, the popup is closed first.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Export;
using jalsaTix.ItemDataLib.QuickAccess;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.QuickAccess;

namespace jalsaTix.Views.Popups;

/// <summary>
/// Popup for merging an existing jalsaTix JSON export with the current database.
/// </summary>
public partial class PopupImportData : Popup
{
    private readonly UniDataStore _dataStore;
    /// <summary>
    /// Raw bytes of the selected file, kept for decryption or parsing when Import is clicked.
    /// </summary>
    private readonly byte[] _fileContent;
    private readonly bool _isEncrypted;

    /// <summary>
    /// Raised for every outcome of an Import click, including a missing password, but never by
    /// Cancel.
    /// </summary>
    public event EventHandler<ImportDataResultEventArgs>? ImportCompleted;

    public PopupImportData(UniDataStore dataStore, string fileName, byte[] fileContent)
    {
        InitializeComponent();

        _dataStore = dataStore;
        _fileContent = fileContent;
        // Computed once here, so later password entry cannot change which branch runs.
        _isEncrypted = ExportContainerCodec.IsEncryptedExportFile(fileContent);
        LabelFileName.Text = fileName;
        EncryptedPasswordSection.IsVisible = _isEncrypted;
    }

    private async void OnImportClicked(object? sender, EventArgs e)
    {
        // This format tag is carried by every result, success or failure.
        string format = _isEncrypted ? "iazk_encrypted" : "iazk_json";
        string exportPassword = EntryImportPassword.Text ?? string.Empty;
        // This check runs before SetBusy and the operation tracker, so the early return leaves the
        // popup open and the buttons enabled.
        if (_isEncrypted && string.IsNullOrEmpty(exportPassword))
        {
            ImportCompleted?.Invoke(this,
                ImportDataResultEventArgs.Failure(format, AppResource.ImportPasswordRequired, false));
            return;
        }

        // Disabling both buttons keeps a second Import or a Cancel from starting while the awaits
        // below are pending.
        SetBusy(true);
        using IDisposable operation = DataOperationTracker.Begin(DataOperationKind.Import);
        ImportDataResultEventArgs result;
        try
        {
            if (_isEncrypted)
            {
                (bool ok, ExportContainer? container, ExportFileError error) =
                    await Task.Run(() =>
                    {
                        ExportContainer? parsed;
                        ExportFileError parseError;
                        // Decryption runs inside Task.Run so the UI thread stays responsive;
                        // failure comes back as an ExportFileError value rather than an exception.
                        bool success = ExportContainerCodec.TryDecrypt(
                            _fileContent, exportPassword, out parsed, out parseError);
                        return (success, parsed, parseError);
                    });

                if (!ok || container is null)
                {
                    // Any error not listed here, including new enum values, is shown as an
                    // unsupported version.
                    result = error switch
                    {
                        ExportFileError.WrongPasswordOrTampered =>
                            ImportDataResultEventArgs.Failure(
                                format, AppResource.ImportWrongPassword, false),
                        ExportFileError.KdfInsufficientMemory =>
                            ImportDataResultEventArgs.Failure(
                                format, AppResource.KdfInsufficientMemoryMessage, false),
                        ExportFileError.CorruptedJson =>
                            ImportDataResultEventArgs.Failure(
                                format, AppResource.ImportCorruptedFile, true),
                        _ => ImportDataResultEventArgs.Failure(
                            format, AppResource.ImportUnsupportedVersion, true)
                    };
                }
                else
                {
                    // The merge also runs off the UI thread, and its added and skipped counts go
                    // into the success result.
                    ImportResult merge = await Task.Run(() =>
                        ImportBuilder.ApplyAsync(_dataStore, container));
                    // Requested only after a successful merge; parse or decrypt failures skip the
                    // refresh.
                    DiscountQuickAccessService.RequestRefresh(DiscountMirrorRefreshReason.Import);
                    result = ImportDataResultEventArgs.Succeeded(
                        format, merge.AddedCount, merge.SkippedCount);
                }
            }
            else
            {
                (bool ok, ExportContainer? container, string reason) =
                    await Task.Run(() =>
                    {
                        ExportContainer? parsed;
                        string parseReason;
                        bool success = ExportContainerCodec.TryParseDecrypted(
                            _fileContent, out parsed, out parseReason);
                        return (success, parsed, parseReason);
                    });

                if (!ok || container is null)
                {
                    // Only the exact reason "unsupported_format" gets its own message; any other
                    // parse reason is reported as a corrupted file.
                    result = ImportDataResultEventArgs.Failure(
                        format,
                        reason == "unsupported_format"
                            ? AppResource.ImportUnsupportedFormat
                            : AppResource.ImportCorruptedFile,
                        true);
                }
                else
                {
                    ImportResult merge = await Task.Run(() =>
                        ImportBuilder.ApplyAsync(_dataStore, container));
                    DiscountQuickAccessService.RequestRefresh(DiscountMirrorRefreshReason.Import);
                    result = ImportDataResultEventArgs.Succeeded(
                        format, merge.AddedCount, merge.SkippedCount);
                }
            }
        }
        catch (Exception)
        {
            // Any exception from decrypting, parsing or merging becomes the generic import error.
            result = ImportDataResultEventArgs.Failure(format, AppResource.ImportError, true);
        }
        finally
        {
            // Placed in finally so the buttons are re-enabled on every path.
            SetBusy(false);
            operation.Dispose();
        }

        if (result.IsTerminal)
        {
            // Errors while closing are swallowed so that ImportCompleted is still raised.
            try { await CloseAsync(); }
            catch (Exception) { }
        }

        ImportCompleted?.Invoke(this, result);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // Closes without raising ImportCompleted, so listeners get no result for a cancel.
        await CloseAsync();
    }

    private void SetBusy(bool isBusy)
    {
        ActivityIndicatorImport.IsRunning = isBusy;
        ActivityIndicatorImport.IsVisible = isBusy;
        BtnImport.IsEnabled = !isBusy;
        BtnCancel.IsEnabled = !isBusy;
    }
}
