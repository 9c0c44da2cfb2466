// Stands in for the Windows host dialogs: the file open picker (FilePicker), the photo/video
// picker and camera capture (MediaPicker) and the file save dialog. With no screen here, a dialog
// prints a prompt and takes the chosen path from standard input; an empty line cancels.
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the host's generated FileResult type override Essentials' internal file opening.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName { get; } = assemblyName;
    }
}

namespace Microsoft.Maui.StandIn
{
    public static class HostDialogs
    {
        private static readonly string[] ImageTypes = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];
        private static readonly string[] VideoTypes = [".mp4", ".mov", ".avi", ".wmv", ".mkv"];
        private static readonly SemaphoreSlim s_oneDialog = new(1, 1);
        private static Func<string, string, FileResult>? s_createFileResult;

        /// <summary>The save dialog: the path to write <paramref name="suggestedFileName"/> to, or null when cancelled.</summary>
        public static async Task<string?> PickSaveFileAsync(string suggestedFileName, CancellationToken cancellationToken = default)
        {
            var line = await AskAsync($"[dialog] Save as \"{suggestedFileName}\": enter a path (an empty line cancels)", cancellationToken);
            return line == null ? null : Path.GetFullPath(line);
        }

        /// <summary>The open dialog: an existing file of one of the given types (any when none), or null when cancelled.</summary>
        internal static async Task<FileResult?> PickFileAsync(string title, IEnumerable<string>? types)
        {
            var extensions = types?.Where(t => t.StartsWith('.')).ToArray() ?? [];
            var filter = extensions.Length == 0 ? "any file" : string.Join(" ", extensions);
            while (true)
            {
                var line = await AskAsync($"[dialog] {title} ({filter}): enter a path (an empty line cancels)", CancellationToken.None);
                if (line == null)
                    return null;
                var path = Path.GetFullPath(line);
                if (!File.Exists(path))
                    WinUIHost.Print("[dialog] no such file: " + path);
                else if (extensions.Length > 0 && !extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    WinUIHost.Print("[dialog] not one of the offered types: " + path);
                else
                    return CreateFileResult(path);
            }
        }

        internal static async Task<List<FileResult>> PickFilesAsync(string title, IEnumerable<string>? types)
        {
            var files = new List<FileResult>();
            // Each file gets its own prompt and an empty line ends the list, so a first empty line
            // gives an empty list; the Windows picker this stands for takes several files in one
            // dialog.
            while (await PickFileAsync(files.Count == 0 ? title : title + ", next file", types) is { } file)
                files.Add(file);
            return files;
        }

        internal static Task<FileResult?> PickImageAsync() => PickFileAsync("Open photo", ImageTypes);

        internal static Task<List<FileResult>> PickImagesAsync() => PickFilesAsync("Open photos", ImageTypes);

        internal static Task<FileResult?> PickVideoAsync() => PickFileAsync("Open video", VideoTypes);

        internal static Task<List<FileResult>> PickVideosAsync() => PickFilesAsync("Open videos", VideoTypes);

        // One dialog at a time, as a modal dialog is; the line is read off the main thread.
        internal static async Task<string?> AskAsync(string prompt, CancellationToken cancellationToken)
        {
            await s_oneDialog.WaitAsync(cancellationToken);
            try
            {
                WinUIHost.Print(prompt);
                var line = await Task.Run(Console.In.ReadLine, cancellationToken);
                return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
            }
            finally
            {
                s_oneDialog.Release();
            }
        }

        /// <summary>
        /// A FileResult that opens its file. Essentials' net10.0 build cannot open a file by itself
        /// (its platform part throws), so the host supplies that part in a generated subclass.
        /// </summary>
        private static FileResult CreateFileResult(string path)
        {
            s_createFileResult ??= BuildFileResultType();
            return s_createFileResult(path, ContentType(path));
        }

        private static Func<string, string, FileResult> BuildFileResultType()
        {
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("WindowsHostFiles"), AssemblyBuilderAccess.Run);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!, ["Microsoft.Maui.Essentials"]));
            var type = assembly.DefineDynamicModule("WindowsHostFiles")
                .DefineType("HostFileResult", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));

            var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string), typeof(string)]);
            var il = ctor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string), typeof(string)])!);
            il.Emit(OpCodes.Ret);

            var platformOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var open = type.DefineMethod(platformOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                typeof(Task<Stream>), Type.EmptyTypes);
            il = open.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(HostDialogs).GetMethod(nameof(OpenRead), BindingFlags.Static | BindingFlags.Public)!);
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(open, platformOpen);

            var created = type.CreateType();
            return (path, contentType) => (FileResult)Activator.CreateInstance(created, path, contentType)!;
        }

        /// <summary>Called by the generated FileResult type only.</summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static Task<Stream> OpenRead(FileBase file) => Task.FromResult<Stream>(File.OpenRead(file.FullPath));

        private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".json" => "application/json",
            ".csv" => "text/csv",
            ".txt" => "text/plain",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream",
        };
    }

    internal sealed class HostFilePicker : IFilePicker
    {
        public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
            await HostDialogs.PickFileAsync(options?.PickerTitle ?? "Open", options?.FileTypes?.Value);

        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) =>
            await HostDialogs.PickFilesAsync(options?.PickerTitle ?? "Open", options?.FileTypes?.Value);
    }

    /// <summary>Picks photos and videos from files; this host has no camera, so it captures nothing.</summary>
    internal sealed class HostMediaPicker : IMediaPicker
    {
        /// <summary>
        /// Capture is never offered: this reports false, and both capture methods throw
        /// FeatureNotSupportedException. MAUI's Windows MediaPicker takes photos and videos through
        /// the system camera dialog instead.
        /// </summary>
        public bool IsCaptureSupported => false;

        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => HostDialogs.PickImageAsync();

        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => HostDialogs.PickImagesAsync();

        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) =>
            throw new FeatureNotSupportedException("This device has no camera.");

        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => HostDialogs.PickVideoAsync();

        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => HostDialogs.PickVideosAsync();

        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) =>
            throw new FeatureNotSupportedException("This device has no camera.");
    }
}
