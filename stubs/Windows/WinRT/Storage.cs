// Stands in for Windows.Storage (application data folders, storage files and their properties),
// Windows.Storage.Streams (random-access streams, buffers) and the CsWinRT shims
// (AsStreamForRead, OpenStreamForReadAsync, IBuffer.AsStream).
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Name { get; }

        string Path { get; }
    }

    public interface IStorageFile : IStorageItem
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) => Path = path;

        public string Name => global::System.IO.Path.GetFileName(Path);

        public string Path { get; }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return AsyncInfo.FromResult(new BasicProperties((ulong)new FileInfo(Path).Length));
        }

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            AsyncInfo.FromResult<IRandomAccessStreamWithContentType>(new RandomAccessStream(File.OpenRead(Path)));
    }

    /// <summary>
    /// The app's per-package data folders. Only a packaged app has them: this app runs unpackaged,
    /// so, as on Windows, reaching them throws InvalidOperationException.
    /// </summary>
    public sealed class ApplicationData
    {
        private ApplicationData(StorageFolder localFolder, StorageFolder localCacheFolder)
        {
            LocalFolder = localFolder;
            LocalCacheFolder = localCacheFolder;
        }

        public static ApplicationData Current =>
            throw new InvalidOperationException("The process has no package identity, so it has no application data.");

        public StorageFolder LocalFolder { get; }

        public StorageFolder LocalCacheFolder { get; }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size) => Size = size;

        public ulong Size { get; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// The interface here is empty, unlike Windows', which declares Size, Position, Seek and
    /// members for reading and writing.
    /// </summary>
    public interface IRandomAccessStream : IDisposable
    {
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    /// <summary>A random-access stream over a seekable .NET stream.</summary>
    internal sealed class RandomAccessStream(Stream stream) : IRandomAccessStreamWithContentType
    {
        internal Stream Stream { get; } = stream;

        public void Dispose() => Stream.Dispose();
    }

    public interface IBuffer
    {
    }

    /// <summary>A fixed-size block of bytes.</summary>
    internal sealed class Buffer(byte[] bytes) : IBuffer
    {
        internal byte[] Bytes { get; } = bytes;
    }

    public sealed class RandomAccessStreamReference
    {
        private readonly Func<IRandomAccessStreamWithContentType> _open;

        internal RandomAccessStreamReference(Func<IRandomAccessStreamWithContentType> open) => _open = open;

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() => AsyncInfo.FromResult(_open());
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// This stub converts only its own RandomAccessStream, and any other IRandomAccessStream
        /// throws InvalidCastException, unlike the library, which wraps any Windows Runtime stream.
        /// </summary>
        public static Stream AsStreamForRead(this IRandomAccessStream windowsRuntimeStream) =>
            ((RandomAccessStream)windowsRuntimeStream).Stream;
    }

    public static class WindowsRuntimeStorageExtensions
    {
        public static async Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile) =>
            (await windowsRuntimeFile.OpenReadAsync()).AsStreamForRead();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>
    /// AsStream here accepts only this stub's own Buffer, and any other IBuffer throws
    /// InvalidCastException, where the library's AsStream takes any buffer.
    /// </summary>
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A stream over the buffer's own bytes: writing to it changes the buffer; it cannot grow.</summary>
        public static Stream AsStream(this IBuffer source) => new MemoryStream(((global::Windows.Storage.Streams.Buffer)source).Bytes, true);
    }
}
