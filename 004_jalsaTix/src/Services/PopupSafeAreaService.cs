using System.Linq;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services;

/// <summary>
/// Normal pages pad themselves for device safe-area insets. A popup host is a
/// full-window overlay, and its dialog card owns the inset padding instead.
/// </summary>
public static class PopupSafeAreaService
{
    private static bool _isAttached;

    public static void Attach(Application application)
    {
        if (_isAttached)
        {
            return;
        }

        _isAttached = true;
        application.ModalPushing += OnModalPushing;
    }

    private static void OnModalPushing(object? sender, ModalPushingEventArgs e)
    {
        if (e.Modal is not ContentPage
            {
                Content: Grid rootGrid
            } || !IsPopupHost(rootGrid))
        {
            return;
        }

        // The overlay spans the whole window, so the root grid drops safe-area padding and the
        // card supplies it.
        rootGrid.SafeAreaEdges = SafeAreaEdges.None;
    }

    public static bool IsPopupHost(Page page)
    {
        return page is ContentPage
        {
            Content: Grid rootGrid
        } && IsPopupHost(rootGrid);
    }

    /// <summary>
    /// Matches the same host shape the adaptive layout service looks for: a direct Border child
    /// whose content is a Popup.
    /// </summary>
    private static bool IsPopupHost(Grid rootGrid)
    {
        return rootGrid.Children.Any(child =>
            child is Border
            {
                Content: Popup
            });
    }
}
