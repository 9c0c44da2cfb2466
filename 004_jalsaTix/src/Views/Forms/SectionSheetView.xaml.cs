/*
 * A bottom sheet that hosts the section form. Show binds the view model in its sheet variant and
 * slides the sheet up from 400 units below, while Hide slides it back down and then collapses the
 * view. A generation counter shared by both methods keeps a late-finishing hide from collapsing a
 * sheet that was shown again in the meantime. Scrim taps and handle swipes do not close the sheet
 * themselves; they ask the shared inline form coordinator to close and pass the trigger along.
 */
using System.ComponentModel;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Forms;
using jalsaTix.ViewModels;
using Category = jalsaTix.ItemDataLib.Models.Category;
using jalsaTix.Views;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Forms;

public partial class SectionSheetView : ContentView
{
    private const double SlideInOffset = 400;

    /// <summary>
    /// Show and Hide each increment this counter. Hide collapses the view only if its own value is
    /// still the latest once its animation ends.
    /// </summary>
    private int _visibilityGeneration;

    // Swipe-down closes only past this translation distance, so a tap or a
    // tiny jitter of the handle never dismisses the sheet. A faster flick
    // also closes even if the translation never crossed the distance.
    private const double SwipeDownThreshold = 80;
    /// <summary>
    /// Measured in units per second, using the velocity tracked while the pan is running.
    /// </summary>
    private const double SwipeDownVelocityThreshold = 600;

    private long _lastPanTimestampMs;
    private double _lastPanTotalY;
    private double _lastPanVelocity;

    public SectionSheetView()
    {
        InitializeComponent();
    }

    public Page? Host
    {
        get => Form.Host;
        set => Form.Host = value;
    }

    public event EventHandler<Category>? DeleteRequested
    {
        add => Form.DeleteRequested += value;
        remove => Form.DeleteRequested -= value;
    }

    public void Show(CategoryDetailViewModel viewModel)
    {
        _visibilityGeneration++;
        Form.Bind(viewModel, SectionFormVariant.Sheet);
        SheetBorder.TranslationY = SlideInOffset;
        IsVisible = true;

        var duration = MotionPreferences.AnimationDuration(200);
        // A zero duration means the sheet jumps straight into place and no animation runs.
        if (duration == 0)
        {
            SheetBorder.TranslationY = 0;
            return;
        }

        _ = SheetBorder.TranslateToAsync(0, 0, duration, Easing.CubicOut);
    }

    public async void Hide()
    {
        var generation = ++_visibilityGeneration;
        var duration = MotionPreferences.AnimationDuration(200);
        if (duration > 0)
        {
            await SheetBorder.TranslateToAsync(0, SlideInOffset, duration, Easing.CubicIn);
        }

        // For example, Hide takes generation 5. If Show runs during the slide, the counter moves
        // to 6, so the sheet stays visible.
        if (generation == _visibilityGeneration)
        {
            IsVisible = false;
        }
    }

    public void ApplyMetrics(FormMetrics metrics) => Form.ApplyMetrics(metrics);

    public void FocusFirstField() => Form.FocusFirstField();

    public string GetFocusedFieldKey() => Form.GetFocusedFieldKey();

    private async void OnScrimTapped(object? sender, TappedEventArgs e)
    {
        await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.ScrimTap);
    }

    // Track the finger while dragging, snap back on release, and close only
    // past a distance threshold or a downward flick.
    private async void OnHandlePanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _lastPanTimestampMs = Environment.TickCount64;
                _lastPanTotalY = 0;
                _lastPanVelocity = 0;
                break;

            case GestureStatus.Running:
                // Only downward drags move the sheet, so the sheet cannot be pulled above its
                // resting position.
                if (e.TotalY > 0)
                {
                    SheetBorder.TranslationY = e.TotalY;
                }
                var nowMs = Environment.TickCount64;
                var deltaMs = nowMs - _lastPanTimestampMs;
                if (deltaMs > 0)
                {
                    // Velocity comes from the last sample only: moving 30 units in 20 ms gives
                    // 1500 per second, which counts as a flick.
                    _lastPanVelocity = (e.TotalY - _lastPanTotalY) / deltaMs * 1000.0;
                }
                _lastPanTimestampMs = nowMs;
                _lastPanTotalY = e.TotalY;
                break;

            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                var translation = SheetBorder.TranslationY;
                // The sheet snaps back before the close request, so it rests in place whatever the
                // coordinator decides.
                SheetBorder.TranslationY = 0;

                if (translation > SwipeDownThreshold
                    || _lastPanVelocity >= SwipeDownVelocityThreshold)
                {
                    await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.SheetSwipeDown);
                }
                break;
        }
    }
}
