// Stands in for CommunityToolkit.Maui.Core.LongPressCompletedEventArgs and
// TouchGestureCompletedEventArgs from the CommunityToolkit.Maui package, which no registry here serves.
namespace CommunityToolkit.Maui.Core;

public class LongPressCompletedEventArgs : EventArgs
{
}

public class TouchGestureCompletedEventArgs : EventArgs
{
}
