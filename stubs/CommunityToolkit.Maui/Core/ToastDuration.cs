// Stands in for CommunityToolkit.Maui.Core.ToastDuration and IToast from the CommunityToolkit.Maui
// package, which no registry here serves.
namespace CommunityToolkit.Maui.Core;

public enum ToastDuration
{
    /// <summary>About two seconds.</summary>
    Short,
    /// <summary>About three and a half seconds.</summary>
    Long
}

public interface IToast
{
    /// <summary>Shows the toast; completes once it is shown.</summary>
    Task Show(CancellationToken token = default);
}
