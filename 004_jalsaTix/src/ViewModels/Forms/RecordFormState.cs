/*
 * Extends the shared palette state with the record form's header, four field-error properties and
 * a wrapper around a password generator. The base error methods call the two overridden hooks,
 * which turn error-key changes into property notifications, and base color changes arrive through
 * OnColorApplied and become PreviewChanged. Generator members do nothing until InitializeGenerator
 * supplies a PasswordGeneratorState. Each generator action refreshes the bound length and set
 * flags before raising PasswordGenerated.
 */
using System;
using System.Windows.Input;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.ViewModels.Forms;

/// <summary>
/// Состояние формы записи: шапка с именем и цветом секции, палитра цвета,
/// ошибки полей и настройки генератора паролей.
/// </summary>
public sealed class RecordFormState : ColorPaletteFormState
{
    public string Title { get; private set; } = string.Empty;
    public bool IsNew { get; private set; }
    public string SectionName { get; private set; } = string.Empty;
    public Color SectionColor { get; private set; } = Colors.Transparent;

    /// <summary>Ошибка поля имени записи (ключ "text").</summary>
    public string? TitleError => GetFieldError("text");
    /// <summary>Ошибка поля номера карты.</summary>
    public string? CardNumberError => GetFieldError("cardNumber");
    /// <summary>Ошибка поля издателя.</summary>
    public string? IssuerError => GetFieldError("issuer");
    /// <summary>Ошибка поля секрета.</summary>
    public string? SecretError => GetFieldError("secret");

    /// <summary>
    /// Текст кнопки сохранения.
    /// </summary>
    private string _saveButtonText = AppResource.MenuSave;
    public string SaveButtonText
    {
        get => _saveButtonText;
        set
        {
            if (_saveButtonText == value) return;
            _saveButtonText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The base replaces or clears the whole error set before calling this hook, so every error
    /// property is raised again instead of tracking which keys changed.
    /// </summary>
    protected override void OnValidationErrorsApplied()
    {
        OnPropertyChanged(nameof(TitleError));
        OnPropertyChanged(nameof(CardNumberError));
        OnPropertyChanged(nameof(IssuerError));
        OnPropertyChanged(nameof(SecretError));
    }

    /// <summary>
    /// The base calls this only when a key was actually removed, and keys other than these four
    /// raise nothing.
    /// </summary>
    protected override void OnFieldErrorCleared(string key)
    {
        if (key == "text") OnPropertyChanged(nameof(TitleError));
        else if (key == "cardNumber") OnPropertyChanged(nameof(CardNumberError));
        else if (key == "issuer") OnPropertyChanged(nameof(IssuerError));
        else if (key == "secret") OnPropertyChanged(nameof(SecretError));
    }

    /// <summary>
    /// With the default color 0 the alpha is zero, so SectionColor is fully transparent. The
    /// properties are assigned without notification, so all four are raised at the end.
    /// </summary>
    public void InitializeHeader(string title, bool isNew, string sectionName, uint sectionColorArgb = 0)
    {
        Title = title;
        IsNew = isNew;
        SectionName = sectionName;
        SectionColor = Color.FromUint(sectionColorArgb);

        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(SectionName));
        OnPropertyChanged(nameof(SectionColor));
    }

    /// <summary>
    /// Имя записи изменилось — снимает ошибку поля и обновляет превью.
    /// </summary>
    public void NotifyTitleChanged(string title)
    {
        NotifyFieldChanged("text");
        NotifyPreviewChanged();
    }

    /// <summary>
    /// Превью записи в панели цвета изменилось.
    /// </summary>
    public event EventHandler? PreviewChanged;

    public void NotifyPreviewChanged()
    {
        PreviewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The base calls this at the end of every swatch rebuild, including the one in
    /// InitializeColor, so the preview also refreshes for the initial color.
    /// </summary>
    protected override void OnColorApplied()
    {
        NotifyPreviewChanged();
    }

    public PasswordGeneratorState? Generator { get; private set; }

    /// <summary>
    /// Reads 16 while there is no generator, and writes are dropped in that case.
    /// </summary>
    public int GeneratorLength
    {
        get => Generator?.Length ?? 16;
        set => SetGeneratorLength(value);
    }

    public bool IsLowerOn => IsSetOn(PasswordCharSets.Lower);
    public bool IsUpperOn => IsSetOn(PasswordCharSets.Upper);
    public bool IsDigitsOn => IsSetOn(PasswordCharSets.Digits);
    public bool IsSymbolsOn => IsSetOn(PasswordCharSets.Symbols);

    public ICommand ToggleSetCommand { get; }
    public ICommand GenerateCommand { get; }

    /// <summary>
    /// By this point the base constructor has already created the palette commands, and this adds
    /// the generator commands.
    /// </summary>
    public RecordFormState()
    {
        ToggleSetCommand = new Command<PasswordCharSets>(ToggleSet);
        GenerateCommand = new Command(GeneratePassword);
    }

    public event EventHandler<string>? PasswordGenerated;

    /// <summary>
    /// Replaces any earlier generator and raises the bound generator properties so the view picks
    /// up the new length and sets.
    /// </summary>
    public void InitializeGenerator(IPasswordGenerator generator, string initialPassword, bool isSavedPassword)
    {
        Generator = new PasswordGeneratorState(generator, initialPassword, isSavedPassword);
        RaiseGeneratorPropertiesChanged();
    }

    /// <summary>
    /// Пользователь изменил текст в поле пароля вручную.
    /// </summary>
    public void NotifyPasswordTextChanged(string text)
    {
        // The flags are raised even when there is no generator, in which case they read false and
        // the length reads 16.
        Generator?.OnPasswordTextChanged(text);
        RaiseGeneratorPropertiesChanged();
    }

    /// <summary>
    /// Сгенерировать новый пароль и обновить состояние генератора.
    /// </summary>
    public void GeneratePassword()
    {
        if (Generator == null) return;
        // The bindings refresh before PasswordGenerated so that a handler sees a length and flags
        // that match the new password.
        Generator.Generate();
        RaiseGeneratorPropertiesChanged();
        PasswordGenerated?.Invoke(this, Generator.Password);
    }

    private void SetGeneratorLength(int length)
    {
        if (Generator == null) return;
        var changed = Generator.SetLength(length);
        RaiseGeneratorPropertiesChanged();
        // PasswordGenerated is raised only when SetLength reports a change.
        if (changed) PasswordGenerated?.Invoke(this, Generator.Password);
    }

    private void ToggleSet(PasswordCharSets set)
    {
        if (Generator == null) return;
        // The new state is the inverse of the current flag. When TrySetSetEnabled returns false,
        // nothing is raised and the flags stay as they were.
        var enable = !IsSetOn(set);
        if (!Generator.TrySetSetEnabled(set, enable, out var generated)) return;
        RaiseGeneratorPropertiesChanged();
        if (generated) PasswordGenerated?.Invoke(this, Generator.Password);
    }

    /// <summary>
    /// Returns false for every set until a generator is initialized.
    /// </summary>
    private bool IsSetOn(PasswordCharSets set)
        => Generator != null && Generator.Sets.HasFlag(set);

    private void RaiseGeneratorPropertiesChanged()
    {
        OnPropertyChanged(nameof(GeneratorLength));
        OnPropertyChanged(nameof(IsLowerOn));
        OnPropertyChanged(nameof(IsUpperOn));
        OnPropertyChanged(nameof(IsDigitsOn));
        OnPropertyChanged(nameof(IsSymbolsOn));
    }
}
