namespace jalsaTix.ItemDataLib.Security;

public static class MasterPasswordRules
{
    /// <summary>
    /// Все правила в порядке отображения. Для пустого пароля все пять состояний дают
    /// <c>IsMet = false</c>.
    /// </summary>
    public static IReadOnlyList<MasterPasswordRuleState> Evaluate(PasswordEvaluation evaluation)
    {
        // A null evaluation throws; there is no default result.
        ArgumentNullException.ThrowIfNull(evaluation);

        // Order here is the display order. An empty password fails NotCommon through the length
        // check, not through IsCommon.
        return
        [
            new(MasterPasswordRule.Length, evaluation.Length >= 15),
            new(MasterPasswordRule.MixedCase, evaluation.HasUppercase && evaluation.HasLowercase),
            new(MasterPasswordRule.Digit, evaluation.HasDigit),
            new(MasterPasswordRule.Special, evaluation.HasSpecialChar),
            new(MasterPasswordRule.NotCommon, evaluation.Length > 0 && !evaluation.IsCommon),
        ];
    }
}
