// Part of the stand-in for the CommunityToolkit.Maui package (not served here): the toolkit's
// behaviors take the attached view's BindingContext, so their bindings (commands, colours) resolve.
namespace CommunityToolkit.Maui.Behaviors;

public abstract class BaseBehavior<TView> : Behavior<TView> where TView : VisualElement
{
    protected TView? View { get; private set; }

    protected override void OnAttachedTo(TView bindable)
    {
        base.OnAttachedTo(bindable);
        View = bindable;
        BindingContext = bindable.BindingContext;
        bindable.BindingContextChanged += OnViewBindingContextChanged;
    }

    protected override void OnDetachingFrom(TView bindable)
    {
        bindable.BindingContextChanged -= OnViewBindingContextChanged;
        BindingContext = null;
        View = null;
        base.OnDetachingFrom(bindable);
    }

    private void OnViewBindingContextChanged(object? sender, EventArgs e) => BindingContext = View?.BindingContext;
}
