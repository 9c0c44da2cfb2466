// ---------------------------------------------------------
// Drag-and-drop на файлове върху MAUI View през
// DropGestureRecognizer. Решението дали пуснатите файлове се приемат
// взима DroppedFileDecision; за целеви тип CodeImage —
// DroppedFileDecision.DecideCodeImage, който избира и самия файл.
// Ограничение за размер: 20 МБ.
// ---------------------------------------------------------
using jalsaTix.Resources;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using jalsaTix.ItemDataLib.Services;

namespace jalsaTix.Windows;

/// <summary>
/// Съдържание на приет пуснат файл.
/// </summary>
/// <param name="FileName">Точно име на файла.</param>
/// <param name="Content">Прочетено съдържание.</param>
public readonly record struct DroppedFileContent(string FileName, byte[] Content);

/// <summary>
/// Приема файлове, пуснати с drag-and-drop върху MAUI View под Windows,
/// проверява ги и подава съдържанието на приетия файл към caller-а.
/// </summary>
public static class WindowsFileDropService
    {
        /// <summary>
        /// Максимален размер на пуснат файл — 20 МБ.
        /// </summary>
        public const long MaxFileBytes = 20 * 1024 * 1024;

        /// <summary>
        /// Връща локализирано описание на причината за отказ или null,
        /// ако за verdict-а няма съобщение.
        /// </summary>
        public static string? DescribeRejection(DropVerdict verdict) => verdict switch
        {
            DropVerdict.RejectTooMany => AppResource.WindowsDropFileTooMany,
            DropVerdict.RejectTooLarge => string.Format(
                AppResource.WindowsDropFileTooLarge,
                FormatMaxFileSize()),

            DropVerdict.RejectUnsupported => AppResource.WindowsDropFileUnsupported,
            _ => null,
        };

        /// <summary>
        /// Максималният размер във вид <c>"20 MB"</c>.
        /// </summary>
        private static string FormatMaxFileSize() =>
            $"{MaxFileBytes / 1048576} MB";

        /// <summary>
        /// Прикача <see cref="Microsoft.Maui.Controls.DropGestureRecognizer"/> към
        /// <paramref name="target"/>. Трябва да се вика веднъж за даден View.
        /// </summary>
        /// <param name="target">View-то, което приема файловете.</param>
        /// <param name="kind">Целеви тип на пуснатия файл.</param>
        /// <param name="isVaultUnlocked">Дали хранилището е отключено — ако не е, всичко се отказва.</param>
        /// <param name="onAccepted">Callback при приет файл — получава името и съдържанието му.</param>
        /// <param name="onRejected">Callback при отказ — получава причината.</param>
        public static void Attach(
            Microsoft.Maui.Controls.View target,
            DropTargetKind kind,
            Func<bool> isVaultUnlocked,
            Func<DroppedFileContent, Task> onAccepted,
            Action<DropVerdict> onRejected)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(isVaultUnlocked);
            ArgumentNullException.ThrowIfNull(onAccepted);
            ArgumentNullException.ThrowIfNull(onRejected);

            var recognizer = new DropGestureRecognizer
            {
                AllowDrop = true,
            };

            recognizer.Drop += async (_, e) =>
            {
                // Set before the first await, while the platform is still dispatching the drop
                // event.
                e.Handled = true;
                await HandleDropAsync(e, kind, isVaultUnlocked, onAccepted, onRejected);
            };

            // Прикачваме recognizer-а към целевото View.
            target.GestureRecognizers.Add(recognizer);
        }

        private static async Task HandleDropAsync(
            DropEventArgs e,
            DropTargetKind kind,
            Func<bool> isVaultUnlocked,
            Func<DroppedFileContent, Task> onAccepted,
            Action<DropVerdict> onRejected)
        {
            // Evaluated once per drop. A locked vault returns before any dropped item is read.
            var isUnlocked = isVaultUnlocked();
            if (!isUnlocked)
            {
                // Заключено хранилище — verdict-ът се взима без файлове.
                onRejected(DroppedFileDecision.Decide(
                    Array.Empty<DroppedFileInfo>(),
                    kind,
                    false,
                    MaxFileBytes));
                return;
            }

            // Drops without storage items, such as plain text, are refused here without consulting
            // DroppedFileDecision.
            var dataView = e.PlatformArgs?.DragEventArgs?.DataView;
            if (dataView == null || !dataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                onRejected(DropVerdict.RejectUnsupported);
                return;
            }

            var items = await dataView.GetStorageItemsAsync();

            var files = new List<global::Windows.Storage.StorageFile>();
            var fileInfos = new List<DroppedFileInfo>();
            // Folders and other non-file items are skipped. files and fileInfos stay
            // index-aligned, so a decision index maps back to its StorageFile.
            foreach (var item in items)
            {
                if (item is global::Windows.Storage.StorageFile file)
                {
                    var basicProps = await file.GetBasicPropertiesAsync();
                    files.Add(file);
                    // Size is reported as ulong and cast to long for the limit check against
                    // MaxFileBytes.
                    fileInfos.Add(new DroppedFileInfo(file.Name, (long)basicProps.Size));
                }
            }

            var chosenIndex = 0;
            DropVerdict verdict;
            if (kind == DropTargetKind.CodeImage)
            {
                var (codeImageVerdict, codeImageIndex) = DroppedFileDecision.DecideCodeImage(
                    fileInfos,
                    isUnlocked,
                    MaxFileBytes);
                verdict = codeImageVerdict;
                // When no index is returned this gives 0, but the index is only used after an
                // Accepted verdict.
                chosenIndex = codeImageIndex.GetValueOrDefault();
            }
            else
            {
                verdict = DroppedFileDecision.Decide(
                    fileInfos,
                    kind,
                    isUnlocked,
                    MaxFileBytes);
            }
            if (verdict != DropVerdict.Accept)
            {
                onRejected(verdict);
                return;
            }

            // Четем съдържанието едва след успешна проверка.
            var chosenFile = files[chosenIndex];
            using var stream = await chosenFile.OpenStreamForReadAsync();
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            await onAccepted(new DroppedFileContent(chosenFile.Name, memoryStream.ToArray()));
        }
    }
