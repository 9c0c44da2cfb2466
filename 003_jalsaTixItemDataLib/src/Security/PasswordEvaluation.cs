/*
 * An immutable record that holds a password's strength level, score, character-class flags, rune
 * length, hints and warning kind.
 */
namespace jalsaTix.ItemDataLib.Security;

public sealed record PasswordEvaluation(
    PasswordStrengthLevel Strength,
    int Score,
    bool IsCommon,
    int Length,
    bool HasUppercase,
    bool HasLowercase,
    bool HasDigit,
    bool HasSpecialChar,
    IReadOnlyList<PasswordHint> Hints,
    PasswordWarningKind WarningKind);
