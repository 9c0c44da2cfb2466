/*
 * Finds the page the user is currently looking at in a window. The topmost modal wins. Otherwise
 * the root's current page is used, and for MainPage it descends into the selected child's
 * navigation stack. Resolve can return a NavigationPage, for example a modal one, so callers pass
 * the result through Unwrap to reach the content page inside.
 */
using jalsaTix.Views;

namespace jalsaTix.Windows;

internal static class DesktopActivePage
{
    public static Page? Resolve(Window window)
    {
        var root = window.Page;
        if (root == null)
            return null;

        if (root.Navigation.ModalStack.Count > 0)
        {
            var modals = root.Navigation.ModalStack;
            // The last modal in the stack is the topmost one. It is returned as is, without
            // unwrapping.
            return modals[modals.Count - 1];
        }

        var current = root is NavigationPage navigation ? navigation.CurrentPage : root;
        if (current is MainPage main)
        {
            var selectedTab = main.CurrentPage;
            var stack = selectedTab?.Navigation?.NavigationStack;
            // If the selected child's stack holds [A, B], B is returned. An empty stack yields the
            // selected child itself, and a null selection keeps MainPage.
            current = stack is { Count: > 0 } ? stack[stack.Count - 1] : selectedTab ?? current;
        }

        return current;
    }

    public static Page Unwrap(Page page)
    {
        // Loops rather than checking once, so nested NavigationPages are peeled down to the
        // innermost current page.
        while (page is NavigationPage navigation)
            page = navigation.CurrentPage;

        return page;
    }
}
