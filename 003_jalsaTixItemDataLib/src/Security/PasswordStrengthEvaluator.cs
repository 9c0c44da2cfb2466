/*
 * Scores a password from 0 to 100 and maps the score to Weak, Medium or Strong. It NFC-normalizes
 * the text, counts runes and character classes, and adds points for length, classes and diversity.
 * It then subtracts penalties for ascending three-rune sequences and for triple repeats. Finally
 * it caps the result for common passwords, checked through the supplied or default checker, and
 * for passwords shorter than 15 runes. Hints name the short length and each missing character
 * class.
 */
using System.Text;

namespace jalsaTix.ItemDataLib.Security;

/// <summary>
/// Чистая оценка сложности пароля без памяти Windows, кэша и UI.
/// Длина считается в рунах NFC-нормализованной строки.
/// </summary>
public static class PasswordStrengthEvaluator
{
    public const int RecommendedLength = 15;
    public const int ExcellentLength = 20;

    public static PasswordEvaluation Evaluate(string password, CommonPasswordChecker? checker = null)
    {
        // Null, empty or whitespace-only input returns a fixed Weak result with score 0 and only
        // the length hint, and the checker is never consulted.
        if (string.IsNullOrWhiteSpace(password))
        {
            return new PasswordEvaluation(
                PasswordStrengthLevel.Weak,
                0,
                false,
                0,
                false,
                false,
                false,
                false,
                [PasswordHint.RecommendedLength],
                PasswordWarningKind.Weak);
        }

        CommonPasswordChecker effectiveChecker = checker ?? CommonPasswordChecker.Default;

        // Нормализуем до подсчёта классов и рун.
        string normalized;
        try
        {
            normalized = password.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Normalize throws ArgumentException on invalid Unicode such as a lone surrogate, so
            // the raw string is used unchanged.
            normalized = password;
        }

        // Длина — в рунах юникода, не в UTF-16 code unit: суррогатная пара эмодзи — один символ.
        Rune[] runes = normalized.EnumerateRunes().ToArray();
        int length = runes.Length;
        bool hasUpper = false;
        bool hasLower = false;
        bool hasDigit = false;
        bool hasSpecial = false;
        foreach (Rune rune in runes)
        {
            if (Rune.IsUpper(rune))
            {
                hasUpper = true;
            }
            else if (Rune.IsLower(rune))
            {
                hasLower = true;
            }

            if (Rune.IsDigit(rune))
            {
                hasDigit = true;
            }

            // Anything that is neither a letter nor a digit counts as special, including spaces,
            // punctuation and emoji.
            if (!Rune.IsLetterOrDigit(rune))
            {
                hasSpecial = true;
            }
        }

        int classCount = (hasUpper ? 1 : 0) + (hasLower ? 1 : 0) + (hasDigit ? 1 : 0) + (hasSpecial ? 1 : 0);

        // Length gives 2 points per rune below 15, 30 points from 15 to 19 runes, and 40 points
        // from 20. Classes give up to 15 points each, so 12 runes with 3 classes score 24 + 36 =
        // 60 before the bonus and penalties.
        int lengthScore = length >= ExcellentLength
            ? 40
            : (length >= RecommendedLength ? 30 : 2 * length);
        int classScore = classCount * Math.Min(length, RecommendedLength);
        int distinctCount = new HashSet<Rune>(runes).Count;
        double diversity = length > 0 ? (double)distinctCount / length : 0;
        // Diversity is distinct runes divided by length: 10 distinct out of 12 is 0.83, which
        // gives +10, and a ratio above 0.6 gives +5.
        int diversityBonus = diversity > 0.8 ? 10 : (diversity > 0.6 ? 5 : 0);
        int sequencePenalty = HasSequentialRun(runes) ? 10 : 0;
        int repeatPenalty = HasRepeatingRun(runes) ? 10 : 0;
        int score = Math.Clamp(lengthScore + classScore + diversityBonus - sequencePenalty - repeatPenalty, 0, 100);
        PasswordStrengthLevel strength = score < 40
            ? PasswordStrengthLevel.Weak
            : (score < 70 ? PasswordStrengthLevel.Medium : PasswordStrengthLevel.Strong);

        bool common = effectiveChecker.IsCommon(normalized);
        // A common password is forced to Weak with a score of at most 39. A password under 15
        // runes can't be Strong, so its score is capped at 69 to match the Medium level.
        if (common)
        {
            strength = PasswordStrengthLevel.Weak;
            score = Math.Min(score, 39);
        }
        else if (length < RecommendedLength && strength == PasswordStrengthLevel.Strong)
        {
            strength = PasswordStrengthLevel.Medium;
            score = Math.Min(score, 69);
        }

        List<PasswordHint> hints = [];
        if (length < RecommendedLength)
        {
            hints.Add(PasswordHint.RecommendedLength);
        }

        if (!hasUpper)
        {
            hints.Add(PasswordHint.AddUppercase);
        }

        if (!hasLower)
        {
            hints.Add(PasswordHint.AddLowercase);
        }

        if (!hasDigit)
        {
            hints.Add(PasswordHint.AddDigit);
        }

        if (!hasSpecial)
        {
            hints.Add(PasswordHint.AddSpecialChar);
        }

        // Common takes precedence over Weak for the warning, and Medium or Strong passwords get no
        // warning.
        PasswordWarningKind warning = common
            ? PasswordWarningKind.Common
            : (strength == PasswordStrengthLevel.Weak ? PasswordWarningKind.Weak : PasswordWarningKind.None);

        return new PasswordEvaluation(
            strength,
            score,
            common,
            length,
            hasUpper,
            hasLower,
            hasDigit,
            hasSpecial,
            hints,
            warning);
    }

    /// <summary>
    /// Matches three consecutive runes, all letters or all digits, whose code points each rise by
    /// one, such as abc or 123; descending runs like cba don't match.
    /// </summary>
    private static bool HasSequentialRun(Rune[] runes)
    {
        for (int index = 0; index + 2 < runes.Length; index++)
        {
            Rune first = runes[index];
            Rune second = runes[index + 1];
            Rune third = runes[index + 2];
            bool letters = Rune.IsLetter(first) && Rune.IsLetter(second) && Rune.IsLetter(third);
            bool digits = Rune.IsDigit(first) && Rune.IsDigit(second) && Rune.IsDigit(third);
            if ((letters || digits) && second.Value == first.Value + 1 && third.Value == second.Value + 1)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches any rune that appears three times in a row, such as aaa.
    /// </summary>
    private static bool HasRepeatingRun(Rune[] runes)
    {
        for (int index = 0; index + 2 < runes.Length; index++)
        {
            if (runes[index] == runes[index + 1] && runes[index + 1] == runes[index + 2])
            {
                return true;
            }
        }

        return false;
    }
}
