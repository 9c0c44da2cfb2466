using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;

namespace jalsaTix.Views.Shell;

/// <summary>
/// Shared bottom-anchored toast surface — see <see cref="IToastHost"/>. A
/// monotonic <see cref="_generation"/> counter guards overlapping calls: each
/// <c>ShowToast</c> claims a fresh generation, and a still-pending dismissal
/// checks the generation captured at its own start before hiding, so a late
/// <c>ShowToast</c> arriving mid-dismissal restarts the sequence (new text,
/// fade back in) rather than racing the old dismissal.
/// </summary>
public partial class ToastLayer : ContentView, IToastHost
{
    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(2);
    private const uint FadeDurationMs = 150;

    private int _generation;

    public ToastLayer()
    {
        InitializeComponent();
    }

    public void ShowToast(string text)
    {
        // Each call claims a new generation, making any earlier pending dismissal stale.
        int generation = ++_generation;
        ToastLabel.Text = text;
        ToastBorder.IsVisible = true;
        var duration = MotionPreferences.AnimationDuration(FadeDurationMs);
        // A zero duration means motion is reduced, so opacity is set directly without animating.
        if (duration == 0)
        {
            ToastBorder.Opacity = 1;
        }
        else
        {
            _ = ToastBorder.FadeToAsync(1, duration);
        }

        _ = HideAfterDelayAsync(generation);
    }

    private async Task HideAfterDelayAsync(int generation)
    {
        await Task.Delay(DisplayDuration);
        // A newer toast arrived during the delay; it owns the hide.
        if (generation != _generation)
        {
            return;
        }

        var duration = MotionPreferences.AnimationDuration(FadeDurationMs);
        if (duration == 0)
        {
            ToastBorder.Opacity = 0;
        }
        else
        {
            await ToastBorder.FadeToAsync(0, duration);
        }

        // Checked again because a toast may arrive during the fade-out, which would otherwise hide
        // the new text.
        if (generation == _generation)
        {
            ToastBorder.IsVisible = false;
        }
    }
}
