// Stands in for the WinUI content dialogs that MAUI's Windows build shows for a page's alerts,
// action sheets and prompts, and for the popup of a WinUI menu flyout. As the host dialogs do,
// each prints its texts and takes the answer from standard input: a button's number (or its
// text), a prompt's text; an empty line is cancel.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;

namespace Microsoft.Maui.StandIn;

internal static class HostAlerts
{
    // The keys under which MAUI's AlertManager looks up a host's dialogs.
    private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    private const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
    private const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

    /// <summary>
    /// Joins a window to the host's dialogs, as MAUI's Windows build does once the window's page
    /// has its platform view: its alert manager subscribes, and each page in the window counts as
    /// shown (alerts of a page that isn't would wait for its platform view for ever).
    /// </summary>
    internal static void Attach(Controls.Window window)
    {
        window.DescendantAdded += (_, e) =>
        {
            // A new root page drops the window's subscription until that page has its platform view.
            if (e.Element == window.Page)
                Subscribe(window);
            OnShown(e.Element, window);
        };
        Subscribe(window);
        if (window.Page is { } page)
            OnShown(page, window);
    }

    private static void Subscribe(Controls.Window window)
    {
        var alertManager = typeof(Controls.Window).GetProperty("AlertManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(window)!;
        if (alertManager.GetType().GetProperty("Subscription")?.GetValue(alertManager) == null)
            alertManager.GetType().GetMethod("Subscribe")!.Invoke(alertManager, null);
    }

    /// <summary>An element that joins the window, with what it holds: pages are shown, buttons get a WinUI button.</summary>
    internal static void OnShown(Element element, Controls.Window window)
    {
        foreach (var each in ((IElementController)element).Descendants().Prepend(element))
        {
            if (each is Page shownPage)
                shownPage.IsPlatformEnabled = true;
            else if (each is Controls.Button { Handler: null } button && window.Handler?.MauiContext is { } context)
            {
                var handler = new HostButtonHandler();
                handler.SetMauiContext(context);
                button.Handler = handler;
            }
        }
    }

    /// <summary>The window's services, with the host's dialogs under the keys MAUI looks up.</summary>
    internal sealed class Services(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            AlertKey when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) =>
                (Func<Page, AlertArguments, Task<bool>>)AlertAsync,
            ActionSheetKey when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string?>>) =>
                (Func<Page, ActionSheetArguments, Task<string?>>)ActionSheetAsync,
            PromptKey when serviceType == typeof(Func<Page, PromptArguments, Task<string?>>) =>
                (Func<Page, PromptArguments, Task<string?>>)PromptAsync,
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service for type '{serviceType}' under the key '{serviceKey}'.");
    }

    private static async Task<bool> AlertAsync(Page page, AlertArguments alert)
    {
        string[] buttons = alert.Accept is { } accept ? [accept, alert.Cancel] : [alert.Cancel];
        var chosen = await ChooseAsync("[alert]", alert.Title, alert.Message, buttons);
        return alert.Accept != null && chosen == 0;
    }

    private static async Task<string?> ActionSheetAsync(Page page, ActionSheetArguments sheet)
    {
        var buttons = new List<string>();
        if (sheet.Destruction is { } destruction)
            buttons.Add(destruction);
        buttons.AddRange(sheet.Buttons.Where(b => b != null));
        var chosen = await ChooseAsync("[action sheet]", sheet.Title, null, buttons, sheet.Cancel);
        return chosen is { } index ? buttons[index] : sheet.Cancel;
    }

    private static Task<string?> PromptAsync(Page page, PromptArguments prompt) =>
        HostDialogs.AskAsync($"[prompt] {prompt.Title}: {prompt.Message} (type the text for \"{prompt.Accept}\"; an empty line is \"{prompt.Cancel}\")",
            CancellationToken.None);

    /// <summary>Shows a menu flyout's items; a chosen item raises its Click, then the flyout closes.</summary>
    internal static async void ShowMenu(MenuFlyout menu)
    {
        var items = menu.Items.OfType<MenuFlyoutItem>().Where(i => i.IsEnabled).ToList();
        var chosen = await ChooseAsync("[menu]", null, null, items.Select(i => i.Text).ToList(), "close");
        if (chosen is { } index)
            items[index].RaiseClick();
        menu.Hide();
    }

    /// <summary>Prints numbered buttons and reads a number or a button's text; null when cancelled.</summary>
    private static async Task<int?> ChooseAsync(string kind, string? title, string? message, IReadOnlyList<string> buttons, string? cancel = null)
    {
        var question = string.Join(": ", new[] { title, message }.Where(t => !string.IsNullOrEmpty(t)));
        var choices = string.Join("  ", buttons.Select((b, i) => $"[{i + 1}] {b}"));
        var prompt = string.Join(" ", new[] { kind, question, choices, $"(an empty line is \"{cancel ?? buttons[^1]}\")" }.Where(p => p.Length > 0));
        while (true)
        {
            var line = await HostDialogs.AskAsync(prompt, CancellationToken.None);
            if (line == null)
                return cancel == null ? buttons.Count - 1 : null;
            var index = int.TryParse(line, out var number) ? number - 1
                : buttons.ToList().FindIndex(b => string.Equals(b, line, StringComparison.OrdinalIgnoreCase));
            if (index >= 0 && index < buttons.Count)
                return index;
            WinUIHost.Print($"{kind} no such button: {line}");
        }
    }
}

/// <summary>
/// Stands in for MAUI's Windows ButtonHandler: its platform view is a WinUI button, which takes
/// the keyboard focus when asked, from the button that had it.
/// </summary>
internal sealed class HostButtonHandler() : Handlers.ViewHandler<IButton, Microsoft.UI.Xaml.Controls.Button>(ViewMapper, Commands)
{
    private static WeakReference<IView>? s_focused;

    private static readonly CommandMapper<IButton, HostButtonHandler> Commands = new(ViewCommandMapper)
    {
        [nameof(IView.Focus)] = (_, view, args) =>
        {
            if (s_focused?.TryGetTarget(out var previous) == true && previous != view)
                previous.IsFocused = false;
            view.IsFocused = true;
            s_focused = new(view);
            (args as FocusRequest)?.TrySetResult(true);
        },
        [nameof(IView.Unfocus)] = (_, view, _) => view.IsFocused = false,
    };

    protected override Microsoft.UI.Xaml.Controls.Button CreatePlatformView() => new();
}
