/*
 * Covers password strength scoring, the master-password form and the generator state.
 * PasswordStrengthEvaluator returns a level plus character-class and common flags, and
 * MasterPasswordScale maps that evaluation onto the form's scale. MasterPasswordFormState adds the
 * repeat field and the save rules. PasswordGeneratorState regenerates through
 * SecurePasswordGenerator when the length or character sets change, unless the current password
 * must be kept.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Security;
using Xunit;

namespace ItemDataLib.Tests;

public class PasswordTests
{
    [Fact]
    public void Strength_UsesEmbeddedCommonList_AndMasterFormAllowsSaveOnlyForAMatchingPassword()
    {
        // More than 100 entries shows that the embedded list actually loaded rather than coming up
        // empty.
        Assert.True(CommonPasswordChecker.Default.Count > 100);
        var common = PasswordStrengthEvaluator.Evaluate("password");
        Assert.True(common.IsCommon);
        Assert.Equal(PasswordWarningKind.Common, common.WarningKind);

        // Both fields match and every rule is met, so this is the full-marks case where saving is
        // allowed.
        var form = MasterPasswordFormState.Evaluate("Tr0ub4dor&3-Horse-Battery", "Tr0ub4dor&3-Horse-Battery");
        Assert.Equal(MasterPasswordScaleLevel.Excellent, form.Level);
        Assert.All(form.Rules, rule => Assert.True(rule.IsMet));
        Assert.True(form.CanSave);
    }

    [Theory]
    [InlineData("", PasswordStrengthLevel.Weak, MasterPasswordScaleLevel.Empty, false)]
    [InlineData("Qwerty123!", PasswordStrengthLevel.Weak, MasterPasswordScaleLevel.Weak, true)]   // tail stripped
    [InlineData("зфыыцщкв", PasswordStrengthLevel.Weak, MasterPasswordScaleLevel.Weak, true)]     // typed in Russian layout
    [InlineData("Kx9#mPq2vL", PasswordStrengthLevel.Medium, MasterPasswordScaleLevel.Medium, false)] // strong but short: capped
    [InlineData("Kx9#mPq2vLw8$Rt", PasswordStrengthLevel.Strong, MasterPasswordScaleLevel.Strong, false)]
    public void Strength_Rules(string password, PasswordStrengthLevel strength, MasterPasswordScaleLevel level, bool common)
    {
        // The theory rows show how the scoring works. A common word with a trailing tail is still
        // caught. A common word typed in another keyboard layout is caught. A strong-looking
        // 10-character password is capped at Medium, and 15 characters reach Strong.
        var evaluation = PasswordStrengthEvaluator.Evaluate(password);
        Assert.Equal(strength, evaluation.Strength);
        Assert.Equal(common, evaluation.IsCommon);
        // The form scale comes from the evaluation alone. An empty password maps to the separate
        // Empty level, while its strength is still Weak.
        Assert.Equal(level, MasterPasswordScale.FromEvaluation(evaluation));
    }

    [Theory]
    [InlineData("Kx9#mPq2vLw8$Rt", "kx9#mPq2vLw8$Rt", false, true, "Length,MixedCase,Digit,Special,NotCommon")]
    [InlineData("   ", "   ", false, false, "")]
    [InlineData("monkey", "", false, false, "")]
    [InlineData("abcdefghijklmnop", "abcdefghijklmnop", true, false, "Length,NotCommon")]
    public void MasterPasswordForm_Rules(string password, string repeat, bool canSave, bool mismatch, string metRules)
    {
        // The rows show four behaviours. A repeat that differs by one letter's case is a mismatch
        // and blocks saving, even with all five rules met. Whitespace alone meets no rule. An
        // empty repeat is not reported as a mismatch. Sixteen lowercase letters may be saved with
        // only Length and NotCommon met, so the three character-class rules do not gate saving.
        var form = MasterPasswordFormState.Evaluate(password, repeat);
        Assert.Equal(canSave, form.CanSave);
        Assert.Equal(mismatch, form.IsMismatch);
        // Rules come in a fixed order, so the joined names can be compared as a single string.
        Assert.Equal(metRules, string.Join(",", form.Rules.Where(r => r.IsMet).Select(r => r.Rule)));
    }

    [Fact]
    public void Generator_MakesPasswordFromChosenSets_AndFollowsSettings()
    {
        // The state starts with no password and is not marked saved, so generated output may be
        // replaced by later settings changes.
        var state = new PasswordGeneratorState(new SecurePasswordGenerator(), "", isSavedPassword: false);
        state.Generate();
        Assert.Equal(PasswordGeneratorState.DefaultLength, state.Password.Length);
        var evaluation = PasswordStrengthEvaluator.Evaluate(state.Password);
        Assert.True(evaluation.HasUppercase && evaluation.HasLowercase && evaluation.HasDigit && evaluation.HasSpecialChar);

        // SetLength returns whether the password was regenerated. It is true here because the
        // current password was generated.
        Assert.True(state.SetLength(24));
        // Turning Symbols off succeeds and regenerates, and the out flag reports the replacement.
        Assert.True(state.TrySetSetEnabled(PasswordCharSets.Symbols, false, out var replaced) && replaced);
        Assert.Equal(24, state.Password.Length);
        // With Symbols off, every character of the new password is a letter or a digit.
        Assert.All(state.Password, c => Assert.True(char.IsLetterOrDigit(c)));
    }

    [Theory]
    [InlineData("saved", 100, false, 64)]   // a saved password is never replaced by a settings change; length clamped
    [InlineData("typed", 2, false, 4)]
    [InlineData("", 30, true, 30)]
    public void Generator_SettingsChangeReplacesOnlyEmptyOrGenerated(string origin, int length, bool replaced, int expectedLength)
    {
        // isSavedPassword is true only for the saved row. The typed row then edits the text, so
        // the state knows the password came from the user.
        var state = new PasswordGeneratorState(new SecurePasswordGenerator(), origin == "saved" ? "old-saved" : "", origin == "saved");
        if (origin == "typed")
            state.OnPasswordTextChanged("typed-by-me");
        var before = state.Password;

        // SetLength clamps into 4..64, so 100 becomes 64 and 2 becomes 4. It regenerates only for
        // the empty start; saved and typed passwords stay as they were.
        Assert.Equal(replaced, state.SetLength(length));
        Assert.Equal(expectedLength, state.Length);
        Assert.Equal(replaced, state.Password != before);
        // The last enabled set cannot be switched off.
        foreach (var set in new[] { PasswordCharSets.Lower, PasswordCharSets.Upper, PasswordCharSets.Digits })
            state.TrySetSetEnabled(set, false, out _);
        // After the three loop calls, Symbols is the only set left enabled, so this call returns
        // false.
        Assert.False(state.TrySetSetEnabled(PasswordCharSets.Symbols, false, out _));
    }
}
