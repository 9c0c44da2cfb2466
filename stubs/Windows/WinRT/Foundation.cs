// Stands in for Windows.Foundation (Point, WinRT async operations and typed events) and for the CsWinRT
// System.WindowsRuntimeSystemExtensions shims (AsTask, await on an operation).
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public struct Point
    {
        public double X;
        public double Y;

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// In this stub the async interfaces hold only AsTask, which the extensions below forward to;
    /// the real WinRT interfaces instead expose Status, Completed and GetResults, and get AsTask
    /// only from those extensions.
    /// </summary>
    public interface IAsyncAction
    {
        Task AsTask();
    }

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    /// <summary>A WinRT async action or operation carried by a .NET task.</summary>
    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>, IAsyncAction
    {
        public Task<TResult> AsTask() => task;

        Task IAsyncAction.AsTask() => task;
    }

    internal static class AsyncInfo
    {
        public static IAsyncOperation<T> FromResult<T>(T value) => new AsyncOperation<T>(Task.FromResult(value));

        public static IAsyncAction FromTask(Task task) => new AsyncOperation<bool>(Wrap(task));

        private static async Task<bool> Wrap(Task task)
        {
            await task.ConfigureAwait(false);
            return true;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this global::Windows.Foundation.IAsyncAction source) => source.AsTask();

        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.AsTask();

        public static TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) =>
            source.AsTask().GetAwaiter();
    }
}
