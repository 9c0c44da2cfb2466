namespace jalsaTix.ItemDataLib.Security;

/// <summary>
/// Чистая модель формы нового мастер-пароля: полоска надёжности, список
/// требований и готовность кнопки «Сохранить». Вычисляется без UI.
/// </summary>
public sealed record MasterPasswordFormState(
    PasswordEvaluation Evaluation,
    MasterPasswordScaleLevel Level,
    IReadOnlyList<MasterPasswordRuleState> Rules,
    bool IsPasswordPresent,
    bool IsMismatch,
    bool CanSave)
{
    /// <summary>
    /// Пересчитывает полную модель формы из двух полей. Сравнение полей строгое
    /// (с учётом регистра).
    /// </summary>
    public static MasterPasswordFormState Evaluate(string? password, string? repeat, CommonPasswordChecker? checker = null)
    {
        var evaluation = PasswordStrengthEvaluator.Evaluate(password, checker);
        // A password made only of spaces does not count as present and blocks saving.
        var isPresent = !string.IsNullOrWhiteSpace(password);
        // The mismatch flag stays off while the repeat field is empty, so a blank form shows no
        // error.
        var isMismatch = !string.IsNullOrEmpty(repeat) && !string.Equals(password ?? string.Empty, repeat, StringComparison.Ordinal);
        // Ordinal comparison: case and each character must match exactly.
        var canSave = isPresent && string.Equals(password, repeat, StringComparison.Ordinal);
        return new MasterPasswordFormState(
            evaluation,
            MasterPasswordScale.FromEvaluation(evaluation),
            MasterPasswordRules.Evaluate(evaluation),
            isPresent,
            isMismatch,
            canSave);
    }

    /// <summary>
    /// Нужно ли показывать надпись о расхождении. Пока поле повтора в фокусе,
    /// она показывается лишь когда длина повтора уже не меньше длины первого
    /// поля.
    /// </summary>
    public bool ShouldShowMismatch(bool isRepeatFocused, string? password, string? repeat)
    {
        if (!IsMismatch)
            return false;
        if (isRepeatFocused)
            return (repeat?.Length ?? 0) >= (password?.Length ?? 0);
        return true;
    }
}
