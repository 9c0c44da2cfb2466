// Stands in for Windows.ApplicationModel.Package (package identity) and
// Windows.ApplicationModel.Activation (the activation arguments of a launch).
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private Package() { }

        /// <summary>
        /// The package of the running app. The app runs unpackaged here (no MSIX install, no package
        /// identity), so this throws InvalidOperationException as Windows does for such a process.
        /// </summary>
        public static Package Current =>
            throw new InvalidOperationException("The process has no package identity.");
    }
}

namespace Windows.ApplicationModel.Activation
{
    public interface IProtocolActivatedEventArgs
    {
        Uri Uri { get; }
    }

    public interface ILaunchActivatedEventArgs
    {
        string Arguments { get; }
    }

    internal sealed class ProtocolActivatedEventArgs(Uri uri) : IProtocolActivatedEventArgs
    {
        public Uri Uri { get; } = uri;
    }

    internal sealed class LaunchActivatedEventArgs(string arguments) : ILaunchActivatedEventArgs
    {
        public string Arguments { get; } = arguments;
    }
}
