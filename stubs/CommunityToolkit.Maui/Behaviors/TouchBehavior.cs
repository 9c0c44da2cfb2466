// Stands in for CommunityToolkit.Maui.Behaviors.TouchBehavior from the CommunityToolkit.Maui package,
// which no registry here serves. From the pointer: LongPressCompleted once a press has lasted
// LongPressDuration milliseconds, TouchGestureCompleted when the press is released.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Behaviors;

/// <summary>
/// This stub raises only the two events. It has none of the toolkit TouchBehavior's Command,
/// LongPressCommand or pressed-state properties (colour, opacity, scale), so nothing runs a command
/// or changes how the view looks while it is touched.
/// </summary>
public class TouchBehavior : BaseBehavior<View>
{
    public static readonly BindableProperty LongPressDurationProperty = BindableProperty.Create(
        nameof(LongPressDuration), typeof(int), typeof(TouchBehavior), 500);

    private readonly PointerGestureRecognizer _pointer = new();
    private CancellationTokenSource? _press;

    public TouchBehavior()
    {
        _pointer.PointerPressed += OnPointerPressed;
        _pointer.PointerReleased += OnPointerReleased;
        _pointer.PointerExited += (_, _) => CancelPress();
    }

    public event EventHandler<LongPressCompletedEventArgs>? LongPressCompleted;
    public event EventHandler<TouchGestureCompletedEventArgs>? TouchGestureCompleted;

    /// <summary>Milliseconds a press lasts before it is a long press.</summary>
    public int LongPressDuration
    {
        get => (int)GetValue(LongPressDurationProperty);
        set => SetValue(LongPressDurationProperty, value);
    }

    protected override void OnAttachedTo(View bindable)
    {
        base.OnAttachedTo(bindable);
        bindable.GestureRecognizers.Add(_pointer);
    }

    protected override void OnDetachingFrom(View bindable)
    {
        CancelPress();
        bindable.GestureRecognizers.Remove(_pointer);
        base.OnDetachingFrom(bindable);
    }

    private async void OnPointerPressed(object? sender, PointerEventArgs e)
    {
        CancelPress();
        var press = _press = new CancellationTokenSource();
        try
        {
            await Task.Delay(LongPressDuration, press.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        LongPressCompleted?.Invoke(this, new LongPressCompletedEventArgs());
    }

    private void OnPointerReleased(object? sender, PointerEventArgs e)
    {
        if (_press is null)
            return;
        CancelPress();
        TouchGestureCompleted?.Invoke(this, new TouchGestureCompletedEventArgs());
    }

    private void CancelPress()
    {
        _press?.Cancel();
        _press = null;
    }
}
