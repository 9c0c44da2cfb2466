/*
 * Turns a PasswordStrengthEvaluator result into UI data. The evaluator's level maps onto
 * PasswordStrength; the score, common flag and warning are copied; and each hint becomes a
 * localized suggestion. GetStrengthText turns a PasswordStrength into its localized label.
 */
using System.Collections.Generic;
using jalsaTix.ItemDataLib.Security;

namespace jalsaTix.Services;

public class PasswordStrengthResult
{
    public PasswordStrength Strength { get; set; }
    public int Score { get; set; }
    public List<string> Suggestions { get; set; } = new();
    public bool IsCommon { get; set; }
    public PasswordWarningKind WarningKind { get; set; }
    /// <summary>
    /// The null! initializer relies on ValidatePassword always assigning the raw evaluation.
    /// </summary>
    public PasswordEvaluation Evaluation { get; set; } = null!;
}

public static class PasswordStrengthValidator
{
    public static PasswordStrengthResult ValidatePassword(string password)
    {
        var eval = PasswordStrengthEvaluator.Evaluate(password, null);
        // Any level other than Strong or Medium maps to Weak.
        var result = new PasswordStrengthResult
        {
            Strength = eval.Strength switch
            {
                PasswordStrengthLevel.Strong => PasswordStrength.Strong,
                PasswordStrengthLevel.Medium => PasswordStrength.Medium,
                _ => PasswordStrength.Weak,
            },
            Score = eval.Score,
            IsCommon = eval.IsCommon,
            WarningKind = eval.WarningKind,
            Evaluation = eval,
        };

        foreach (var hint in eval.Hints)
        {
            // Adds one entry per hint: an unrecognized hint adds an empty string, so Suggestions
            // keeps the same count as Hints; the length hint gets 15 filled into its format
            // string.
            result.Suggestions.Add(hint switch
            {
                PasswordHint.NotEmpty => jalsaTix.Resources.AppResource.Password_NotEmpty,
                PasswordHint.RecommendedLength => string.Format(jalsaTix.Resources.AppResource.Password_RecommendedLength, 15),
                PasswordHint.AddUppercase => jalsaTix.Resources.AppResource.Password_AddUppercase,
                PasswordHint.AddLowercase => jalsaTix.Resources.AppResource.Password_AddLowercase,
                PasswordHint.AddDigit => jalsaTix.Resources.AppResource.Password_AddDigit,
                PasswordHint.AddSpecialChar => jalsaTix.Resources.AppResource.Password_AddSpecialChar,
                _ => string.Empty,
            });
        }

        return result;
    }

    public static string GetStrengthText(PasswordStrength strength)
    {
        // Values not listed fall back to the weak label.
        return strength switch
        {
            PasswordStrength.Weak => jalsaTix.Resources.AppResource.WeakPassword,
            PasswordStrength.Medium => jalsaTix.Resources.AppResource.MediumPassword,
            PasswordStrength.Strong => jalsaTix.Resources.AppResource.StrongPassword,
            _ => jalsaTix.Resources.AppResource.WeakPassword,
        };
    }
}
