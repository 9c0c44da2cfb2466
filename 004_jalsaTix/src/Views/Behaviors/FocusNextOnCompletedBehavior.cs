/*
 * Moves focus to a chosen element when the user completes input in an Entry, for example by
 * pressing return. The behavior subscribes to Completed on attach and unsubscribes on detach.
 */
namespace jalsaTix.Views.Behaviors;

public sealed class FocusNextOnCompletedBehavior : Behavior<Entry>
{
    public static readonly BindableProperty NextFocusElementProperty = BindableProperty.Create(
        nameof(NextFocusElement),
        typeof(VisualElement),
        typeof(FocusNextOnCompletedBehavior));

    public VisualElement? NextFocusElement
    {
        get => (VisualElement?)GetValue(NextFocusElementProperty);
        set => SetValue(NextFocusElementProperty, value);
    }

    protected override void OnAttachedTo(Entry bindable)
    {
        base.OnAttachedTo(bindable);
        bindable.Completed += OnCompleted;
    }

    protected override void OnDetachingFrom(Entry bindable)
    {
        base.OnDetachingFrom(bindable);
        bindable.Completed -= OnCompleted;
    }

    private void OnCompleted(object? sender, EventArgs e)
    {
        // If no next element is set, nothing happens and focus stays where it is.
        NextFocusElement?.Focus();
    }
}
