namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Куда нажатие аппаратной кнопки «Назад» и системная кнопка «← Назад» уносят из оболочки
/// Windows. Чистая логика без страниц, окон и зависимостей: живёт в ItemDataLib рядом с
/// <see cref="ContentPaneCountDecision"/>, чтобы её покрыли модульные тесты.
/// </summary>
public static class ShellBackDecision
{
    /// <summary>
    /// Лестница двух уровней: раскрытая запись выше выбранного раздела.
    /// </summary>
    public static ShellBackAction Resolve(bool isRecordOpen, bool isSectionOpen)
    {
        // The record outranks the section, so Back first closes the record while keeping the
        // section selected.
        if (isRecordOpen) return ShellBackAction.CloseRecord;
        if (isSectionOpen) return ShellBackAction.BackToOverview;
        return ShellBackAction.None;
    }

    /// <summary>
    /// Трёхуровневая лестница с формой выше записи: открытая форма ввода закрывается сначала, затем
    /// раскрытая запись, затем возврат к обзору разделов.
    /// </summary>
    public static ShellBackAction Resolve(bool isFormOpen, bool isRecordOpen, bool isSectionOpen)
    {
        // An open form wins over everything below it, so unsaved input is closed before the record
        // or section changes.
        if (isFormOpen) return ShellBackAction.CloseForm;
        return Resolve(isRecordOpen, isSectionOpen);
    }

    /// <summary>
    /// Полная лестница для нажатия Esc и аппаратной «Назад» на Windows: первый вызов закрывает
    /// оверлей, второй — форму, третий — боковую панель, четвёртый — запись и пятый возвращает
    /// к обзору разделов.
    /// </summary>
    public static ShellBackAction Resolve(
        bool isOverlayOpen, bool isFormOpen, bool isSidePanelOpen, bool isRecordOpen, bool isSectionOpen)
    {
        // Each check short-circuits the ones after it; when several flags are set, one press
        // closes only the topmost layer.
        if (isOverlayOpen) return ShellBackAction.CloseOverlay;
        if (isFormOpen) return ShellBackAction.CloseForm;
        if (isSidePanelOpen) return ShellBackAction.CloseSidePanel;
        return Resolve(isRecordOpen, isSectionOpen);
    }
}
