using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MauiControls = Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes;

/// <summary>
/// Row marker for replacing an item row with an inline card.
/// </summary>
public sealed class RecordDetailEntry(MauiControls.View view)
{
    public MauiControls.View View { get; } = view;

    /// <summary>
    /// Removes the view from its previous parent before assigning the new slot, so
    /// that one native view never ends up in two native parents.
    /// </summary>
    internal static void DetachFromParent(
        MauiControls.View view,
        MauiControls.ContentView newParent)
    {
        // The check is taken before the old parent is cleared, because clearing it changes
        // view.Parent.
        var reusesNativeParent = ReferenceEquals(view.Parent, newParent);
        // A different ContentView parent gives up the view first, so the same view is never
        // Content of two slots.
        if (view.Parent is MauiControls.ContentView oldParent &&
            !ReferenceEquals(oldParent, newParent))
            oldParent.Content = null;

        // When the view is already in this slot, its native element stays where it is; otherwise
        // it would be pulled out of the slot it is about to remain in.
        if (!reusesNativeParent)
            ReleaseNativeParent(view);
    }

    private static void ReleaseNativeParent(MauiControls.View view)
    {
        // Only a native Panel parent is handled here; any other native parent is left as it is.
        if (view.Handler?.PlatformView is FrameworkElement { Parent: Panel { } panel } element)
            panel.Children.Remove(element);
    }
}

/// <summary>
/// Hosts the inline card of a RecordDetailEntry row; other binding contexts clear it.
/// </summary>
public sealed class RecordDetailSlotView : MauiControls.ContentView
{
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Rows are recycled, so a slot can move from a detail entry to a normal row and back; the
        // else branch drops the stale card.
        if (BindingContext is RecordDetailEntry entry)
        {
            // The card is moved out of its previous slot before it is placed here.
            if (!ReferenceEquals(Content, entry.View))
            {
                // Detaching before assigning Content keeps the native view from having two native
                // parents at once.
                RecordDetailEntry.DetachFromParent(entry.View, this);
                Content = entry.View;
            }
        }
        else if (Content is not null)
        {
            Content = null;
        }
    }
}
