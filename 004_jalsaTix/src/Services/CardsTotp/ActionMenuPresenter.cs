using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Windows;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Общий one-shot показ action-меню для cards/TOTP-страниц через WinUI-flyout
/// (тот же <see cref="DesktopFlyoutOpener"/>, что на списке). Возврат — выбранное действие
/// или null при отмене.
/// </summary>
public static class ActionMenuPresenter
{
    /// <summary>
    /// Показывает меню, привязанное к кнопке <paramref name="anchor"/>. Закрытие flyout без
    /// выбора (крестик/Esc) даёт отмену, чтобы task не повис. Если flyout открыть не удалось —
    /// сразу null.
    /// </summary>
    public static Task<ItemAction?> ShowAsync(
        Button anchor,
        IReadOnlyList<ItemActionDescriptor> actions)
    {
        var tcs = new TaskCompletionSource<ItemAction?>();
        // Set before the result so the Closed handler, which also fires after a choice, does not
        // overwrite it with null.
        var chosen = false;

        if (!DesktopFlyoutOpener.TryShowAttachedFlyout(anchor, actions, action =>
        {
            chosen = true;
            tcs.TrySetResult(action);
        }))
        {
            return Task.FromResult<ItemAction?>(null);
        }

        // Крестик/Esc закрывает flyout без действия — отмена лучше, чем повисший task.
        if (anchor.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement platformElement
            && Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase.GetAttachedFlyout(platformElement) is { } flyout)
        {
            flyout.Closed += (_, _) =>
            {
                if (!chosen)
                {
                    tcs.TrySetResult(null);
                }
            };
        }

        return tcs.Task;
    }
}
