/*
 * Shows up to three action tiles and a menu button for one item row, and fades the panel in or out
 * as the row's reveal state changes. Changing Actions rebuilds the tiles, and the color properties
 * restyle the root and the tiles. The host reports pointer and focus changes through
 * NotifyPointerOver and NotifyFocusChanged; together with IsItemSelected, these feed
 * RowActionsRevealDecision.Resolve in UpdateReveal. Hiding waits for a short cancellable delay
 * before fading. Clicks on tiles or menu entries raise ActionInvoked with the chosen action.
 */
using jalsaTix.ItemDataLib.Layout;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace jalsaTix.Views.ItemViews;

public partial class RowActionsPanel : ContentView
{
    /// <summary>
    /// If a reveal arrives within this delay, the pending hide is cancelled and the panel never
    /// starts fading out.
    /// </summary>
    private const int HideDelayMs = 80;
    private const uint FadeDurationMs = 80u;
    /// <summary>
    /// Gap left of the menu tile when tiles have a background color; without one the gap is 8.
    /// </summary>
    private const double TiledSpacing = 6d;

    /// <summary>
    /// Only a new list value fires the handler and rebuilds the tiles; changing the same list in
    /// place does not.
    /// </summary>
    public static readonly BindableProperty ActionsProperty = BindableProperty.Create(
        nameof(Actions),
        typeof(IReadOnlyList<ItemActionDescriptor>),
        typeof(RowActionsPanel),
        Array.Empty<ItemActionDescriptor>(),
        propertyChanged: OnActionsChanged);

    /// <summary>
    /// Has no change handler because the menu reads this list each time it opens.
    /// </summary>
    public static readonly BindableProperty MenuActionsProperty = BindableProperty.Create(
        nameof(MenuActions),
        typeof(IReadOnlyList<ItemActionDescriptor>),
        typeof(RowActionsPanel),
        Array.Empty<ItemActionDescriptor>());

    public static readonly BindableProperty IsItemSelectedProperty = BindableProperty.Create(
        nameof(IsItemSelected),
        typeof(bool),
        typeof(RowActionsPanel),
        false,
        propertyChanged: OnRevealTriggerChanged);

    /// <summary>
    /// The key is private, so only UpdateReveal can set IsRevealed, while bindings can still read
    /// it.
    /// </summary>
    private static readonly BindablePropertyKey IsRevealedPropertyKey =
        BindableProperty.CreateReadOnly(nameof(IsRevealed), typeof(bool), typeof(RowActionsPanel), false);

    public static readonly BindableProperty IsRevealedProperty = IsRevealedPropertyKey.BindableProperty;

    public static readonly BindableProperty PanelBackgroundColorProperty = BindableProperty.Create(
        nameof(PanelBackgroundColor),
        typeof(Color),
        typeof(RowActionsPanel),
        null,
        propertyChanged: OnPanelBackgroundColorChanged);

    public static readonly BindableProperty ButtonBackgroundColorProperty = BindableProperty.Create(
        nameof(ButtonBackgroundColor),
        typeof(Color),
        typeof(RowActionsPanel),
        null,
        propertyChanged: OnButtonBackgroundColorChanged);

    /// <summary>
    /// The two input flags keep their last reported values and are combined with IsItemSelected on
    /// every update.
    /// </summary>
    private bool _isPointerOver;
    private bool _isKeyboardFocused;
    /// <summary>
    /// Holds the pending hide, if any. It is cancelled and replaced whenever the reveal state
    /// flips.
    /// </summary>
    private CancellationTokenSource _hideCts;

    public IReadOnlyList<ItemActionDescriptor> Actions {
        get => (IReadOnlyList<ItemActionDescriptor>)GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public IReadOnlyList<ItemActionDescriptor> MenuActions {
        get => (IReadOnlyList<ItemActionDescriptor>)GetValue(MenuActionsProperty);
        set => SetValue(MenuActionsProperty, value);
    }

    public bool IsItemSelected {
        get => (bool)GetValue(IsItemSelectedProperty);
        set => SetValue(IsItemSelectedProperty, value);
    }

    public bool IsRevealed => (bool)GetValue(IsRevealedProperty);

    public Color PanelBackgroundColor {
        get => (Color)GetValue(PanelBackgroundColorProperty);
        set => SetValue(PanelBackgroundColorProperty, value);
    }

    public Color ButtonBackgroundColor {
        get => (Color)GetValue(ButtonBackgroundColorProperty);
        set => SetValue(ButtonBackgroundColorProperty, value);
    }

    public RowActionsPanel()
    {
        InitializeComponent();
        // No tiles exist yet, so the menu tile starts with a zero left margin.
        UpdateMenuTileMargin();
        AutomationProperties.SetName(MenuButton, jalsaTix.Resources.AppResource.RowActionsMenu);
        ToolTipProperties.SetText(MenuButton, jalsaTix.Resources.AppResource.RowActionsMenu);
        // The native button exists only once its handler is attached, so the native automation
        // name is set on Loaded.
        MenuButton.Loaded += (_, _) => SetNativeAutomationName(
            MenuButton,
            jalsaTix.Resources.AppResource.RowActionsMenu);
    }

    public event EventHandler<ItemActionInvokedEventArgs> ActionInvoked;

    public void OpenActionsMenu()
    {
        // Menu entries come from MenuActions, not Actions, and a picked entry raises ActionInvoked
        // just as a tile click does.
        jalsaTix.Windows.DesktopFlyoutOpener.TryShowAttachedFlyout(
            MenuButton,
            MenuActions,
            action => ActionInvoked?.Invoke(this, new ItemActionInvokedEventArgs(action)));
    }

    /// <summary>
    /// Also sets the automation name on the native WinUI button, once the button has loaded
    /// and its handler exists.
    /// </summary>
    private static void SetNativeAutomationName(VisualElement button, string name)
    {
        if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button nativeButton)
        {
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(nativeButton, name);
        }
    }

    /// <summary>
    /// Actions with an image use an image button; all other actions use a text button.
    /// </summary>
    private static View CreateActionControl(ItemAction action)
    {
        ResourceDictionary resources = Application.Current.Resources;
        string image = GetActionImage(action);

        if (image != null) {
            return new ImageButton {
                Style = (Style)resources["RowActionImageButtonStyle"],
                Source = image,
                AutomationId = $"Items.Row.{action}"
            };
        }

        return new Button {
            Style = (Style)resources["RowActionButtonStyle"],
            Text = GetActionGlyph(action),
            AutomationId = $"Items.Row.{action}"
        };
    }

    public void NotifyPointerOver(bool isOver)
    {
        _isPointerOver = isOver;
        UpdateReveal();
    }

    public void NotifyFocusChanged(bool isFocused)
    {
        _isKeyboardFocused = isFocused;
        UpdateReveal();
    }

    // --- property change handlers ---

    private static void OnActionsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((RowActionsPanel)bindable).RebuildButtons();
    }

    private static void OnRevealTriggerChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((RowActionsPanel)bindable).UpdateReveal();
    }

    private static void OnPanelBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) =>
        ((RowActionsPanel)bindable).Root.BackgroundColor = newValue as Color ?? Colors.Transparent;

    private static void OnButtonBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) =>
        ((RowActionsPanel)bindable).ApplyTileAppearance();

    /// <summary>
    /// A null ButtonBackgroundColor keeps transparent tiles; a set color is applied to the menu tile
    /// and every action tile.
    /// </summary>
    private void ApplyTileAppearance()
    {
        // Transparent tiles use 4 units of spacing and colored tiles use 6, and the menu gap is
        // recomputed to match.
        Color tileColor = ButtonBackgroundColor ?? Colors.Transparent;
        bool useCommandTiles = ButtonBackgroundColor != null;

        MenuTile.BackgroundColor = tileColor;
        ActionButtonsLayout.Spacing = useCommandTiles ? 6 : 4;
        UpdateMenuTileMargin();
        foreach (IView child in ActionButtonsLayout.Children) {
            if (child is Border tile) {
                tile.BackgroundColor = tileColor;
            }
        }
    }

    /// <summary>
    /// Tiles are generated from the first three action descriptors.
    /// </summary>
    private void RebuildButtons()
    {
        ActionButtonsLayout.Children.Clear();
        // Descriptors after the third get no tile.
        foreach (ItemActionDescriptor descriptor in Actions.Take(3))
        {
            ActionButtonsLayout.Children.Add(BuildActionButton(descriptor));
        }

        // The menu margin depends on whether any tiles exist, so it must be recomputed after every
        // rebuild.
        UpdateMenuTileMargin();
    }

    private void UpdateMenuTileMargin()
    {
        // Example: with a null button color and two tiles, the left margin is 8; with a color set
        // it is 6; with no tiles it is 0 either way.
        double menuGap = ButtonBackgroundColor == null
            ? 8
            : TiledSpacing;

        MenuTile.Margin = new Thickness(
            ActionButtonsLayout.Children.Count > 0 ? menuGap : 0,
            0,
            0,
            0);
    }

    private Border BuildActionButton(ItemActionDescriptor descriptor)
    {
        // A missing resource string falls back to the raw resource key, so the caption is never
        // null.
        string caption = jalsaTix.Resources.AppResource.ResourceManager.GetString(descriptor.ResourceKey)
            ?? descriptor.ResourceKey;
        View actionControl = CreateActionControl(descriptor.Action);
        AutomationProperties.SetName(actionControl, caption);
        ToolTipProperties.SetText(actionControl, caption);
        actionControl.Loaded += (_, _) => SetNativeAutomationName(actionControl, caption);

        // The action is copied into a local so the click handler raises the action of this
        // descriptor.
        ItemAction capturedAction = descriptor.Action;
        EventHandler clickHandler = (_, _) =>
            ActionInvoked?.Invoke(this, new ItemActionInvokedEventArgs(capturedAction));
        if (actionControl is Button button) {
            button.Clicked += clickHandler;
        } else if (actionControl is ImageButton imageButton) {
            imageButton.Clicked += clickHandler;
        }

        // New tiles take the current button color, so they match the tiles that
        // ApplyTileAppearance has restyled.
        return new Border {
            Style = (Style)Application.Current.Resources["RowActionTileStyle"],
            BackgroundColor = ButtonBackgroundColor ?? Colors.Transparent,
            Content = actionControl
        };
    }

    /// <summary>
    /// Actions not listed here return null and get a text button with a glyph instead.
    /// </summary>
    private static string GetActionImage(ItemAction action) =>
        action switch {
            ItemAction.Edit => "edit.png",
            ItemAction.Delete => "delete.png",
            ItemAction.CopyPassword or ItemAction.AddQuickSlot => "clipboard.png",
            _ => null
        };

    private static string GetActionGlyph(ItemAction action) =>
        action switch {
            ItemAction.Move => "▤",
            _ => "•"
        };

    private void OnMenuButtonClicked(object sender, EventArgs e)
    {
        OpenActionsMenu();
    }

    private void UpdateReveal()
    {
        // This runs on every trigger change, but work is done only when the resolved value differs
        // from IsRevealed.
        bool newReveal = RowActionsRevealDecision.Resolve(
            _isPointerOver,
            _isKeyboardFocused,
            IsItemSelected);

        // Returning early means repeated equal notifications neither restart nor cancel a pending
        // hide.
        if (newReveal == IsRevealed) {
            return;
        }

        SetValue(IsRevealedPropertyKey, newReveal);

        // Cancelling first matters for the reveal branch: a hide still in its delay or fade would
        // otherwise later set the root invisible.
        _hideCts?.Cancel();
        _hideCts?.Dispose();
        _hideCts = null;

        if (newReveal) {
            InputTransparent = false;
            Root.IsVisible = true;
            Root.InputTransparent = false;
            // The fade back to full opacity is not awaited; it also restores opacity after a hide
            // fade was cut short.
            _ = Root.FadeToAsync(1, FadeDurationMs);
        } else {
            // The task gets its own source rather than reading the field, because the field may be
            // replaced by a later flip.
            CancellationTokenSource localCts = new CancellationTokenSource();
            _hideCts = localCts;
            _ = HideAfterDelayAsync(localCts);
        }
    }

    private async Task HideAfterDelayAsync(CancellationTokenSource cts)
    {
        try {
            // ConfigureAwait(true) resumes on the captured context so the view changes below run
            // where they did before the await.
            await Task.Delay(HideDelayMs, cts.Token).ConfigureAwait(true);
        } catch (TaskCanceledException) {
            return;
        }

        // This catches a cancellation that arrives just as the delay completes.
        if (cts.IsCancellationRequested) {
            return;
        }

        // Input is blocked before the fade starts, so a fading panel no longer takes clicks.
        Root.InputTransparent = true;
        InputTransparent = true;
        await Root.FadeToAsync(0, FadeDurationMs).ConfigureAwait(true);
        // A reveal during the fade cancels this source, so the root stays visible.
        if (!cts.IsCancellationRequested) {
            Root.IsVisible = false;
        }
    }
}
