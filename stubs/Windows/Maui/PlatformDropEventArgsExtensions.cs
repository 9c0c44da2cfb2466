// Stands in for PlatformDropEventArgs.DragEventArgs, the WinUI drag arguments that only MAUI's
// Windows build carries on a drop. The host has no drag source, so a drop it reports carries
// the arguments it attached (none unless the host made the drop).
using System.Runtime.CompilerServices;

namespace Microsoft.Maui.Controls;

public static class PlatformDropEventArgsExtensions
{
    private static readonly ConditionalWeakTable<PlatformDropEventArgs, Microsoft.UI.Xaml.DragEventArgs> s_dragArgs = new();

    extension(PlatformDropEventArgs args)
    {
        public Microsoft.UI.Xaml.DragEventArgs? DragEventArgs =>
            s_dragArgs.TryGetValue(args, out var dragArgs) ? dragArgs : null;
    }

    internal static void Attach(PlatformDropEventArgs args, Microsoft.UI.Xaml.DragEventArgs dragArgs) =>
        s_dragArgs.AddOrUpdate(args, dragArgs);
}
