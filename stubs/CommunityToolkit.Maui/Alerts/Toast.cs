// Stands in for CommunityToolkit.Maui.Alerts.Toast from the CommunityToolkit.Maui package, which no
// registry here serves. This machine has no screen: the console is where the toast shows.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

public class Toast : IToast
{
    public string Text { get; init; } = string.Empty;
    public ToastDuration Duration { get; init; }
    public double TextSize { get; init; } = 14;

    public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
        new Toast { Text = message, Duration = duration, TextSize = textSize };

    /// <summary>Prints the text with how long it stays up.</summary>
    public Task Show(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var seconds = Duration == ToastDuration.Long ? 3.5 : 2;
        Console.WriteLine($"[toast {seconds} s] {Text}");
        return Task.CompletedTask;
    }
}
