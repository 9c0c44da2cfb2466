using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace jalsaTix.Views.Popups;

/// <summary>
/// In-app action sheet: shows ItemActionDescriptor entries in a popup.
/// Destructive items render in the error color; items with a non-null Accelerator
/// render a secondary hint label on the right side.
/// Raises <see cref="ActionSelected"/> when the user taps a row, then closes itself.
/// </summary>
public partial class RowActionsMenuPopup : Popup
{
    /// <summary>
    /// Fired when the user selects an action. Subscribe before showing the popup.
    /// </summary>
    public event EventHandler<ItemAction>? ActionSelected;

    public RowActionsMenuPopup(IReadOnlyList<ItemActionDescriptor> actions)
    {
        InitializeComponent();
        BuildItems(actions);
    }

    private void BuildItems(IReadOnlyList<ItemActionDescriptor> actions)
    {
        foreach (var descriptor in actions)
        {
            // A divider goes above a destructive row only when some row is already present, so a
            // destructive first item gets none. Each later destructive row gets its own divider,
            // even when the row before it is also destructive.
            if (descriptor.IsDestructive && ItemsLayout.Children.Count > 0)
            {
                ItemsLayout.Children.Add(new BoxView
                {
                    HeightRequest = 1,
                    Margin = new Thickness(16, 4),
                    Color = Colors.Gray
                });
            }

            ItemsLayout.Children.Add(BuildRow(descriptor));
        }
    }

    private Grid BuildRow(ItemActionDescriptor descriptor)
    {
        // When the resource key is missing, the raw key is shown, so the row is never blank.
        string text = AppResource.ResourceManager.GetString(descriptor.ResourceKey)
                      ?? descriptor.ResourceKey;

        // Disabled rows are dimmed and made input-transparent, so their tap handler never fires.
        var grid = new Grid
        {
            Padding = new Thickness(16, 14),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            MinimumHeightRequest = 48,
            Opacity = descriptor.IsEnabled ? 1.0 : 0.4,
            InputTransparent = !descriptor.IsEnabled
        };

        grid.Add(new Label
        {
            Text = text,
            FontSize = 16,
            VerticalOptions = LayoutOptions.Center,
            TextColor = descriptor.IsDestructive
                ? (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["SwipeDelete"]
                : (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["TextColor"]
        }, 0);

        if (descriptor.Accelerator != null)
        {
            grid.Add(new Label
            {
                Text = descriptor.Accelerator,
                FontSize = 13,
                Opacity = 0.6,
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["TextColor"]
            }, 1);
        }

        // The accessible name is only the action text; the shortcut hint is not read out.
        AutomationProperties.SetName(grid, text);

        var tap = new TapGestureRecognizer();
        var capturedAction = descriptor.Action;
        tap.Tapped += async (_, _) =>
        {
            // Handlers run before the close starts and are not awaited, so the popup is still open
            // while they run.
            ActionSelected?.Invoke(this, capturedAction);
            await CloseAsync();
        };
        grid.GestureRecognizers.Add(tap);

        return grid;
    }
}
