using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.Windows.ScreenCapture;
using Microsoft.Maui.Storage;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Result of every capture entry point; Candidates is empty and Text is null for every non-Found
/// status, so callers can branch on Status alone.
/// </summary>
public readonly record struct CodeSourceResult(
    CodeSourceStatus Status,
    IReadOnlyList<DecodedCandidate> Candidates,
    string? Text)
{
    public static CodeSourceResult NotFound { get; } = new(CodeSourceStatus.NotFound, [], null);

    public static CodeSourceResult Cancelled { get; } = new(CodeSourceStatus.Cancelled, [], null);

    public static CodeSourceResult Unreadable { get; } = new(CodeSourceStatus.Unreadable, [], null);

    public static CodeSourceResult Unsupported { get; } = new(CodeSourceStatus.Unsupported, [], null);
}

/// <summary>
/// Верхнеуровневая точка анализа кодов из любого источника. Каждый <c>FromX</c>
/// не выбрасывает исключения для неверных данных или отменённого выбора:
/// эти случаи возвращаются как <see cref="CodeSourceStatus"/>, чтобы страницы не дублировали
/// try/catch и не строили алерты прямо в сервисе.
/// </summary>
public static class CodeCaptureService
{
    /// <summary>
    /// Extension filter for the picker on WinUI only; other platforms get no filter entry.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif"];

    /// <summary>
    /// Single-shot выбор файла.
    /// </summary>
    public static async Task<CodeSourceResult> FromFileAsync(CodeScanTarget target)
    {
        FileResult? picked;
        // A picker failure is reported as Unreadable rather than thrown, keeping the status
        // contract of the class.
        try
        {
            picked = await PickImageFileAsync();
        }
        catch (Exception)
        {
            return CodeSourceResult.Unreadable;
        }

        // A null pick means the user closed the picker, which is not an error.
        if (picked is null)
        {
            return CodeSourceResult.Cancelled;
        }

        // The whole file is copied into memory because the decoder needs the full encoded buffer;
        // the copy is wiped after decoding.
        byte[] bytes;
        try
        {
            using var stream = await picked.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            bytes = memory.ToArray();
        }
        catch (Exception)
        {
            return CodeSourceResult.Unreadable;
        }

        return await DecodeAsync(bytes, target);
    }

    /// <summary>
    /// Декодирует готовые байты изображения — без FilePicker UI и без screen capture.
    /// Обёртка над <see cref="DecodeAsync"/> даёт тот же статус-контракт, что и <see cref="FromFileAsync"/>:
    /// битые байты и не-найденный код не выбрасывают исключения, а возвращают
    /// <see cref="CodeSourceResult.Unreadable"/> / <see cref="CodeSourceResult.NotFound"/>.
    /// </summary>
    public static Task<CodeSourceResult> FromBytesAsync(byte[] image, CodeScanTarget target)
    {
        // A null buffer is a caller bug, so it throws instead of mapping to a status.
        ArgumentNullException.ThrowIfNull(image);
        return DecodeAsync(image, target);
    }

    /// <summary>Single-shot screen region capture.</summary>
    public static Task<CodeSourceResult> FromScreenAsync(CodeScanTarget target)
        => ScreenRegionCaptureService.CaptureAsync(target);

    private static Task<FileResult?> PickImageFileAsync()
    {
        var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DevicePlatform.WinUI] = ImageExtensions,
        });
        return FilePicker.Default.PickAsync(new PickOptions { FileTypes = fileTypes });
    }

    /// <summary>
    /// Общий bytes→декод‑путь для File/Bytes источников.
    /// </summary>
    private static async Task<CodeSourceResult> DecodeAsync(byte[] bytes, CodeScanTarget target)
    {
        // Cancellation is not offered here, so decoding runs to completion once started.
        var decoder = new CodeImageDecoder();
        try
        {
            var candidates = await decoder.DecodeImageAsync(bytes, target, CancellationToken.None);
            // An empty candidate list maps to NotFound; any exception, including an undecodable
            // image, maps to Unreadable.
            return candidates.Count == 0
                ? CodeSourceResult.NotFound
                : new CodeSourceResult(CodeSourceStatus.Found, candidates, null);
        }
        catch (Exception)
        {
            return CodeSourceResult.Unreadable;
        }
        finally
        {
            // The caller's buffer is cleared in every path, so it must not be reused after this
            // call.
            Array.Clear(bytes);
        }
    }
}
