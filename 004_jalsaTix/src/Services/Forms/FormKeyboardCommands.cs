using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Services.Layout;

namespace jalsaTix.Services.Forms;

/// <summary>
/// Клавиатурный путь save для формы. Маршрутизация идёт через
/// <see cref="InlineFormCoordinator.RequestSaveAsync"/>; хук наблюдает <c>Phase</c> и
/// <c>SelectedSection</c>, открытый оверлей блокирует путь через <see cref="PopupSafeAreaService.IsPopupHost"/>.
/// </summary>
public static class FormKeyboardCommands
{
    /// <summary>
    /// <c>true</c>, если ввод обработан.
    /// <c>false</c>, если путь закрыт (фаза не <c>Editing</c>/<c>Saving</c>, выбран чужой раздел,
    /// открыт попап).
    /// </summary>
    public static bool TryHandleSaveShortcut()
    {
        var session = InlineFormCoordinator.Current.Active;
        if (session == null)
        {
            return false;
        }

        // Форма принадлежит своему разделу оболочки; вне его сочетание не срабатывает.
        var ownerArea = FormPlacementDecision.ResolveOwnerArea(session.RecordType) == FormOwnerArea.Totp
            ? Layout.ShellSection.Totp
            : Layout.ShellSection.Categories;
        // Keyboard saves only fire while the shell shows the section that owns this record type's
        // form.
        if (AdaptiveSessionState.Current.SelectedSection != ownerArea)
          return false;

        // A repeated shortcut during a save is reported as handled, so the key does not fall
        // through to other handlers, and no second save starts.
        if (session.Phase == FormPhase.Saving)
        {
            // Сохранение уже идёт: клавишу считаем обработанной.
            return true;
        }

        if (session.Phase != FormPhase.Open)
        {
            return false;
        }

        // Открытый оверлей закрывает путь save.
        if (IsPopupOnTop())
        {
            return false;
        }

        // Без await: сохранение идёт в фоне, ввод считается обработанным.
        _ = InlineFormCoordinator.Current.RequestSaveAsync();
        return true;
    }

    /// <summary>
    /// Верхняя страница модального стека первого окна — хост попапа.
    /// </summary>
    private static bool IsPopupOnTop()
    {
        var app = Application.Current;
        if (app == null || app.Windows.Count == 0)
        {
            return false;
        }

        // Only the first window is checked; a popup on top of another window does not block the
        // shortcut.
        var modalStack = app.Windows[0].Page?.Navigation?.ModalStack;
        if (modalStack == null || modalStack.Count <= 0)
        {
            return false;
        }

        return PopupSafeAreaService.IsPopupHost(modalStack[^1]);
    }
}
