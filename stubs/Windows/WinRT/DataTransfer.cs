// Stands in for Windows.ApplicationModel.DataTransfer: the system clipboard (here one in-memory
// clipboard for the process, shared with MAUI's Clipboard), data packages and their views.
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel.DataTransfer;

public static class StandardDataFormats
{
    public static string Text => "Text";

    public static string Bitmap => "Bitmap";

    public static string StorageItems => "Shell IDList Array";
}

[Flags]
public enum DataPackageOperation : uint
{
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
}

public sealed class ClipboardContentOptions
{
    public bool IsAllowedInHistory { get; set; } = true;

    public bool IsRoamable { get; set; } = true;
}

public sealed class DataPackage
{
    internal readonly Dictionary<string, object> Formats = new();

    public DataPackageOperation RequestedOperation { get; set; } = DataPackageOperation.Copy;

    public void SetText(string value) => Formats[StandardDataFormats.Text] = value;

    public DataPackageView GetView() => new(new Dictionary<string, object>(Formats));
}

public sealed class DataPackageView
{
    private readonly IReadOnlyDictionary<string, object> _formats;

    internal DataPackageView(IReadOnlyDictionary<string, object> formats) => _formats = formats;

    public bool Contains(string formatId) => _formats.ContainsKey(formatId);

    public IAsyncOperation<string> GetTextAsync() => AsyncInfo.FromResult((string)Get(StandardDataFormats.Text));

    public IAsyncOperation<RandomAccessStreamReference> GetBitmapAsync() =>
        AsyncInfo.FromResult((RandomAccessStreamReference)Get(StandardDataFormats.Bitmap));

    public IAsyncOperation<IReadOnlyList<IStorageItem>> GetStorageItemsAsync() =>
        AsyncInfo.FromResult((IReadOnlyList<IStorageItem>)Get(StandardDataFormats.StorageItems));

    // As on Windows, asking for a format the package does not hold is an error.
    private object Get(string formatId) =>
        _formats.TryGetValue(formatId, out var value)
            ? value
            : throw new InvalidOperationException($"The data package holds no '{formatId}' data.");
}

public static class Clipboard
{
    private static readonly object s_gate = new();
    private static DataPackageView s_content = new DataPackage().GetView();

    /// <summary>Raised after the content changes (MAUI's Clipboard.ClipboardContentChanged rides on it).</summary>
    public static event EventHandler<object>? ContentChanged;

    public static DataPackageView GetContent()
    {
        lock (s_gate)
            return s_content;
    }

    public static void SetContent(DataPackage? content) => Replace(content?.GetView() ?? new DataPackage().GetView());

    /// <summary>
    /// Replaces the clipboard content. This host keeps no clipboard history and roams nothing, so
    /// the options leave nothing more to do.
    /// </summary>
    public static bool SetContentWithOptions(DataPackage content, ClipboardContentOptions options)
    {
        ArgumentNullException.ThrowIfNull(content);
        Replace(content.GetView());
        return true;
    }

    public static void Clear() => Replace(new DataPackage().GetView());

    private static void Replace(DataPackageView view)
    {
        lock (s_gate)
            s_content = view;
        ContentChanged?.Invoke(null, view);
    }
}
