using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Services;
using Microsoft.Maui.Controls;

namespace jalsaTix.ViewModels.Forms;

/// <summary>
/// Состояние палитры цвета, общее для форм записи и секции: свотчи из истории
/// цветов, выбор своего цвета, платный гейт подсвеченного цвета и ошибки полей
/// формы.
/// </summary>
public abstract class ColorPaletteFormState : INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilt as a new array on every color change, never edited in place, so the view always sees
    /// the swatches replaced as a whole.
    /// </summary>
    public IReadOnlyList<ColorSwatchItem> Swatches { get; private set; } = System.Array.Empty<ColorSwatchItem>();

    protected ColorPaletteFormState()
    {
        SelectSwatchCommand = new Command<ColorSwatchItem>(SelectSwatch);
        CustomColorCommand = new Command(RequestCustomColor);
    }

    public bool IsSaving
    {
        get => _isSaving;
        set
        {
            if (_isSaving == value) return;
            _isSaving = value;
            OnPropertyChanged();
        }
    }
    private bool _isSaving;

    private string? _saveError;
    public string? SaveError
    {
        get => _saveError;
        private set
        {
            if (_saveError == value) return;
            _saveError = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Keyed by field key such as "text" or "sectionName"; a key that is absent means the field has
    /// no error.
    /// </summary>
    private readonly Dictionary<string, string> _fieldErrors = new();

    /// <summary>
    /// Пока гейт открыт, платный цвет можно выбрать без подписки. Закрывается
    /// вызовом <see cref="NotifyPaneAppeared"/>.
    /// </summary>
    private bool _colorGateOpen = true;

    public uint ColorArgb { get; private set; }

    public ICommand SelectSwatchCommand { get; }
    public ICommand CustomColorCommand { get; }

    /// <summary>
    /// Выбран платный цвет без доступной функции подсвеченного цвета — нужно
    /// показать предложение подписки.
    /// </summary>
    public event EventHandler? SubscriptionOfferRequested;
    public event EventHandler? CustomColorRequested;
    public event EventHandler<uint>? ColorChanged;

    /// <summary>
    /// Устанавливает начальный цвет и строит свотчи.
    /// </summary>
    public void InitializeColor(uint currentColorArgb)
    {
        ColorArgb = currentColorArgb;
        RefreshSwatches();
    }

    /// <summary>
    /// Панель цвета показана — закрывает гейт платного цвета.
    /// </summary>
    public void NotifyPaneAppeared()
    {
        _colorGateOpen = false;
    }

    /// <summary>
    /// Выбор свотча палитры.
    /// </summary>
    public void SelectSwatch(ColorSwatchItem swatch)
    {
        // The swatch's position is found again by hex, ignoring case, in the current list, because
        // only the position says whether the swatch is paid.
        int index = -1;
        for (int i = 0; i < Swatches.Count; i++)
        {
            if (string.Equals(Swatches[i].Hex, swatch.Hex, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }
        // A swatch that is no longer in the current list is ignored and changes nothing.
        if (index < 0) return;

        // Платный свотч (индекс > 0): без доступной функции и при закрытом гейте
        // только запрашиваем оффер.
        if (index > 0 && !Features.IsAvailableHighlightingColor() && !_colorGateOpen)
        {
            SubscriptionOfferRequested?.Invoke(this, System.EventArgs.Empty);
            return;
        }

        // Converting the hex back to ARGB keeps ColorArgb in the same form that the color picker
        // path stores.
        var argb = jalsaTix.ItemDataLib.Forms.ColorHex.ToArgb(swatch.Hex);
        ColorArgb = argb;
        // Свотч с индексом 0 в историю не добавляется.
        if (index != 0)
        {
            ColorHistoryService.AddToHistory(argb);
        }
        // Refreshing after the history is updated lets the new color show among the swatches and
        // be marked as selected.
        RefreshSwatches();
        ColorChanged?.Invoke(this, argb);
    }

    public void RequestCustomColor()
    {
        CustomColorRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Применяет цвет из color picker, сохраняет его в историю и перестраивает свотчи.
    /// </summary>
    public void ApplyCustomColor(uint argb)
    {
        // Свой цвет платный: без доступной функции и при закрытом гейте только оффер.
        if (!Features.IsAvailableHighlightingColor() && !_colorGateOpen)
        {
            SubscriptionOfferRequested?.Invoke(this, System.EventArgs.Empty);
            return;
        }
        ColorArgb = argb;
        ColorHistoryService.AddToHistory(argb);
        RefreshSwatches();
        ColorChanged?.Invoke(this, argb);
    }

    /// <summary>
    /// Строит свотчи из истории цветов и отмечает совпадающий с текущим цветом.
    /// </summary>
    private void RefreshSwatches()
    {
        // The history is queried with the current color, so the list it returns may depend on that
        // color.
        var bgHex = ColorHistoryService.GetColors(ColorArgb);
        var current = jalsaTix.ItemDataLib.Forms.ColorHex.FromArgb(ColorArgb);

        var items = new ColorSwatchItem[bgHex.Length];
        bool anySelected = false;
        for (var i = 0; i < bgHex.Length; i++)
        {
            // Each hex goes through ARGB and back so that all swatches share one spelling and can
            // be matched against the current color.
            var hex = jalsaTix.ItemDataLib.Forms.ColorHex.FromArgb(jalsaTix.ItemDataLib.Forms.ColorHex.ToArgb(bgHex[i]));
            var isSelected = jalsaTix.ItemDataLib.Forms.ColorHex.AreEqual(hex, current);
            anySelected |= isSelected;
            items[i] = new ColorSwatchItem(hex, isSelected);
        }

        Swatches = items;
        // When no swatch matches the current color, the color counts as custom; an empty history
        // always gives true.
        IsCustomSelected = !anySelected;

        OnPropertyChanged("Swatches");
        OnPropertyChanged("IsCustomSelected");
        // Runs after the swatches are replaced, so subclasses that override it see the new
        // ColorArgb.
        OnColorApplied();
    }

    /// <summary>
    /// Хук: вызывается после каждого изменения цвета.
    /// </summary>
    protected virtual void OnColorApplied()
    {
    }

    public bool IsCustomSelected { get; private set; }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Текст ошибки поля; <c>null</c> — у поля нет ошибки.
    /// </summary>
    public string? GetFieldError(string key)
    {
        return _fieldErrors.TryGetValue(key, out var msg) ? msg : null;
    }

    /// <summary>
    /// Ошибка сохранения под формой; null — снять.
    /// </summary>
    public void SetSaveError(string? message)
    {
        SaveError = message;
    }

    /// <summary>
    /// Отметить незаполненные обязательные поля.
    /// </summary>
    public void ShowValidationErrors(FormValidationResult result)
    {
        // A validation pass replaces all earlier field errors, including ones set through
        // SetFieldError.
        _fieldErrors.Clear();
        foreach (var key in result.MissingKeys)
        {
            _fieldErrors[key] = jalsaTix.Resources.AppResource.FormFieldRequired;
        }
        OnValidationErrorsApplied();
    }

    /// <summary>
    /// Установить ошибку одного поля; ошибки остальных полей сохраняются.
    /// </summary>
    public void SetFieldError(string key, string message)
    {
        _fieldErrors[key] = message;
        OnValidationErrorsApplied();
    }

    /// <summary>
    /// Снять ошибку поля при его изменении. Ничего не делает, если ошибки не было.
    /// </summary>
    public void NotifyFieldChanged(string key)
    {
        // Notifies only when an error was really removed, so typing into a field with no error
        // raises no change events.
        if (_fieldErrors.Remove(key))
        {
            OnFieldErrorCleared(key);
        }
    }

    public void ClearErrors()
    {
        // Error properties are raised only when there were field errors; SaveError raises its own
        // change when it is set to null.
        var hadErrors = _fieldErrors.Count > 0;
        _fieldErrors.Clear();
        SaveError = null;
        if (hadErrors)
        {
            OnValidationErrorsApplied();
        }
    }

    protected virtual void OnValidationErrorsApplied()
    {
    }

    protected virtual void OnFieldErrorCleared(string key)
    {
    }
}
