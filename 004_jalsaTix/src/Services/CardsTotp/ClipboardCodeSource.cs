using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Scanning;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Снимок состояния буфера обмена на момент чтения: <see cref="ClipboardCodeSource.ClearIfUnchangedAsync"/>
/// очищает буфер, только если с тех пор он не менялся (sequence number тот же); свежие данные
/// остаются нетронутыми.
/// </summary>
public readonly struct ClipboardReadToken
{
    internal ClipboardReadToken(object platformState) => PlatformState = platformState;

    internal object PlatformState { get; }
}

/// <summary>
/// Читает код из буфера обмена вместе с токеном для условной очистки — сам буфер не очищает.
/// Текст → сырая строка; изображение → декодирование через <see cref="CodeImageDecoder"/>;
/// иное → not-found; нечитаемое изображение → unreadable.
/// </summary>
public static class ClipboardCodeSource
{
    public static async Task<(CodeSourceResult Result, ClipboardReadToken Token)> ReadAsync(CodeScanTarget target)
    {
        // The sequence number is taken before reading, so any change made during the read also
        // prevents a later clear.
        var seq = NativeInterop.GetClipboardSequenceNumber();
        var token = new ClipboardReadToken(seq);
        var dataPackageView = global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        if (dataPackageView == null)
        {
            return (CodeSourceResult.NotFound, token);
        }

        // Text takes priority over a bitmap when the clipboard holds both.
        if (dataPackageView.Contains(StandardDataFormats.Text))
        {
            var text = await dataPackageView.GetTextAsync();
            var result = string.IsNullOrWhiteSpace(text)
                ? CodeSourceResult.NotFound
                // Текст отдаётся сырым, без разбора в кандидаты.
                : new CodeSourceResult(CodeSourceStatus.Found, Array.Empty<DecodedCandidate>(), text);
            return (result, token);
        }

        if (!dataPackageView.Contains(StandardDataFormats.Bitmap))
        {
            return (CodeSourceResult.NotFound, token);
        }

        // Любая ошибка чтения изображения → Unreadable.
        byte[] bytes;
        try
        {
            var streamRef = await dataPackageView.GetBitmapAsync();
            using var stream = await streamRef.OpenReadAsync();
            using var readStream = stream.AsStreamForRead();
            using var ms = new MemoryStream();
            await readStream.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        catch (Exception)
        {
            return (CodeSourceResult.Unreadable, token);
        }

        var decoder = new CodeImageDecoder();
        try
        {
            var candidates = await decoder.DecodeImageAsync(bytes, target, CancellationToken.None);
            var result = candidates.Count == 0
                ? CodeSourceResult.NotFound
                : new CodeSourceResult(CodeSourceStatus.Found, candidates, null);
            return (result, token);
        }
        finally
        {
            // Clears the image bytes even if decoding throws, so the copy does not outlive the
            // call.
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Очищает буфер обмена, только если sequence number всё ещё совпадает со снимком из токена;
    /// иначе ничего не делает. Так скан не стирает данные, скопированные пользователем уже после чтения.
    /// </summary>
    public static Task ClearIfUnchangedAsync(ClipboardReadToken token)
    {
        // A default token carries no uint state, so it never clears the clipboard.
        if (token.PlatformState is uint readSequence
            && NativeInterop.GetClipboardSequenceNumber() == readSequence)
        {
            global::Windows.ApplicationModel.DataTransfer.Clipboard.Clear();
        }

        return Task.CompletedTask;
    }

    private static class NativeInterop
    {
        // Win32-счётчик изменений буфера обмена: одинаковые значения до и после означают,
        // что буфер за это время не перезаписывали.
        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();
    }
}
