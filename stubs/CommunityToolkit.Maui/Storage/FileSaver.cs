// Stands in for CommunityToolkit.Maui.Storage.FileSaver from the CommunityToolkit.Maui package,
// which no registry here serves. The OS save dialog is a host dialog: here it asks for the target
// path on standard input, and an empty line (or no input) cancels.
namespace CommunityToolkit.Maui.Storage;

public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken token = default);
}

/// <summary>Where the file went, or why not; a cancelled dialog carries an OperationCanceledException.</summary>
public record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

public sealed class FileSaver : IFileSaver
{
    public static IFileSaver Default { get; } = new FileSaver();

    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken token = default)
    {
        Console.Write($"Save \"{fileName}\" as (path or folder; empty line cancels): ");
        var path = (await Console.In.ReadLineAsync(token))?.Trim();
        if (string.IsNullOrEmpty(path))
            return new FileSaverResult(null, new OperationCanceledException("The save dialog was cancelled."));

        // A folder gets the suggested file name, as a save dialog opened on it would.
        if (Directory.Exists(path))
            path = Path.Combine(path, fileName);

        try
        {
            await using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
            await stream.CopyToAsync(file, token);
            return new FileSaverResult(Path.GetFullPath(path), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new FileSaverResult(null, ex);
        }
    }
}
