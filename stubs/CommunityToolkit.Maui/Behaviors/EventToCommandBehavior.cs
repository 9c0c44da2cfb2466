// Stands in for CommunityToolkit.Maui.Behaviors.EventToCommandBehavior from the CommunityToolkit.Maui
// package, which no registry here serves: runs Command (with the event's args) when the attached
// view raises the event named by EventName.
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

public class EventToCommandBehavior : BaseBehavior<VisualElement>
{
    public static readonly BindableProperty EventNameProperty = BindableProperty.Create(
        nameof(EventName), typeof(string), typeof(EventToCommandBehavior),
        propertyChanged: (b, _, _) => ((EventToCommandBehavior)b).Resubscribe());

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(
        nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    private static readonly MethodInfo s_onEvent =
        typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private EventInfo? _event;
    private Delegate? _handler;

    public string? EventName
    {
        get => (string?)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        Resubscribe();
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        Unsubscribe(bindable);
        base.OnDetachingFrom(bindable);
    }

    private void Resubscribe()
    {
        if (View is not { } view)
            return;

        Unsubscribe(view);
        if (string.IsNullOrEmpty(EventName))
            return;

        _event = view.GetType().GetRuntimeEvent(EventName)
            ?? throw new ArgumentException($"{view.GetType().Name} has no event named '{EventName}'.");
        // OnEvent takes (object?, object?), which binds to any event handler type with reference-type args.
        _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, s_onEvent);
        _event.AddEventHandler(view, _handler);
    }

    private void Unsubscribe(VisualElement view)
    {
        if (_event is not null && _handler is not null)
            _event.RemoveEventHandler(view, _handler);
        _event = null;
        _handler = null;
    }

    /// <summary>
    /// Unlike the toolkit's EventToCommandBehavior, this stub has no CommandParameter or
    /// EventArgsConverter, so the command is always checked and run with the raw event args; the
    /// toolkit class hands the command CommandParameter, or the converted args, whenever either is
    /// set.
    /// </summary>
    private void OnEvent(object? sender, object? eventArgs)
    {
        var command = Command;
        if (command?.CanExecute(eventArgs) == true)
            command.Execute(eventArgs);
    }
}
