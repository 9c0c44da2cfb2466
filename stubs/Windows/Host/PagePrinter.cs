// Stands in for the WinUI renderer of a MAUI window: with no screen here, the page a window
// shows is printed (its type, title and the texts of its visible labels and buttons) whenever
// what it shows changes.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.StandIn;

internal static class PagePrinter
{
    // Item views a collection realizes from its template, kept per item as a list keeps its rows.
    private static readonly ConditionalWeakTable<BindableObject, Dictionary<object, View>> s_realized = new();

    /// <summary>The page the window shows: the top modal page, else the current page inside the root.</summary>
    public static Page? ShownPage(Controls.Window window)
    {
        var root = window.Page;
        if (root == null)
            return null;
        var modal = root.Navigation.ModalStack;
        return Current(modal.Count > 0 ? modal[^1] : root);
    }

    public static string Describe(Controls.Window window)
    {
        var page = ShownPage(window);
        var text = new StringBuilder();
        if (page == null)
            return "[page] (none)";
        text.Append("[page] ").Append(page.GetType().FullName);
        if (!string.IsNullOrEmpty(page.Title))
            text.Append(" \"").Append(page.Title).Append('"');
        Walk(page, text);
        return text.ToString();
    }

    private static Page Current(Page page) => page switch
    {
        Shell { CurrentPage: { } current } => Current(current),
        NavigationPage { CurrentPage: { } current } => Current(current),
        TabbedPage { CurrentPage: { } current } => Current(current),
        FlyoutPage { Detail: { } detail } => Current(detail),
        _ => page,
    };

    private static void Walk(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        switch (element)
        {
            case Label label:
                Line(text, "label", label.FormattedText is { } formatted
                    ? string.Concat(formatted.Spans.Select(s => s.Text))
                    : label.Text);
                return;
            case Button button:
                Line(text, "button", button.Text);
                return;
            case ItemsView items:
                Realize(items, items.ItemsSource, items.ItemTemplate, (items as GroupableItemsView)?.IsGrouped == true, text);
                if (items.ItemsSource?.Cast<object>().Any() != true)
                    WalkContent(items.EmptyView, text);
                break;
            case ListView list:
                Realize(list, list.ItemsSource, list.ItemTemplate, list.IsGroupingEnabled, text);
                break;
        }
        // Item views a collection realized were walked in its items' order above.
        var realized = s_realized.TryGetValue(element, out var views) ? views.Values.ToHashSet() : null;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
        {
            if (child is Element childElement && realized?.Contains(childElement) != true)
                Walk(childElement, text);
        }
    }

    private static void WalkContent(object? content, StringBuilder text)
    {
        if (content is Element element)
            Walk(element, text);
        else if (content != null)
            Line(text, "label", content.ToString());
    }

    /// <summary>Shows each item as its template makes it, or as its text when there is no template.</summary>
    private static void Realize(Element owner, IEnumerable? source, DataTemplate? template, bool grouped, StringBuilder text)
    {
        if (source == null)
            return;
        var realized = s_realized.GetValue(owner, _ => new Dictionary<object, View>());
        var shown = new HashSet<object>();
        foreach (var entry in source)
        {
            var items = grouped && entry is IEnumerable group and not string ? group.Cast<object>() : [entry];
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                shown.Add(item);
                if (template == null)
                {
                    Line(text, "item", item.ToString());
                    continue;
                }
                if (!realized.TryGetValue(item, out var view))
                {
                    var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, owner) : template;
                    view = chosen.CreateContent() switch
                    {
                        View v => v,
                        ViewCell cell => cell.View,
                        _ => null,
                    };
                    if (view == null)
                        continue;
                    view.BindingContext = item;
                    realized[item] = view;
                    // As a platform's items view does, the item's view joins the collection's children.
                    ((Element)owner).AddLogicalChild(view);
                }
                Walk(view, text);
            }
        }
        foreach (var gone in realized.Keys.Where(k => !shown.Contains(k)).ToList())
        {
            ((Element)owner).RemoveLogicalChild(realized[gone]);
            realized.Remove(gone);
        }
    }

    private static void Line(StringBuilder text, string kind, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            text.Append("\n  ").Append(kind).Append(": ").Append(value.Replace("\n", " "));
    }
}
