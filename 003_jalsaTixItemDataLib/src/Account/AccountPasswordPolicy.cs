/*
 * Checks a password against length rules and against the account email, and collects every
 * violation instead of stopping at the first. It also returns the Form C normalized text, so
 * callers can keep the same form that was measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace jalsaTix.ItemDataLib.Account
{
    public sealed record PasswordPolicyResult(
        bool IsValid,
        IReadOnlyList<string> Violations,
        bool IsBelowRecommendedLength,
        string NormalizedPassword);

    public static class AccountPasswordPolicy
    {
        public const int MinLength = 8;
        public const int MaxLength = 128;
        public const int RecommendedLength = 15;
        public const string ViolationInvalidCharacters = "invalid_characters";
        public const string ViolationTooShort = "too_short";
        public const string ViolationTooLong = "too_long";
        public const string ViolationCommonPassword = "common_password";
        public const string ViolationMatchesEmail = "matches_email";

        public static PasswordPolicyResult Evaluate(string? password, string? normalizedEmail)
        {
            // A null password is reported as too short with an empty normalized value, so it can
            // never pass.
            if (password is null)
            {
                return new PasswordPolicyResult(false, [ViolationTooShort], false, string.Empty);
            }

            string normalized;
            try
            {
                // Composing to Form C makes equivalent inputs count and compare the same.
                // Normalize throws ArgumentException on invalid Unicode such as a lone surrogate,
                // and that case is reported as invalid_characters alone.
                normalized = password.Normalize(NormalizationForm.FormC);
            }
            catch (ArgumentException)
            {
                return new PasswordPolicyResult(false, [ViolationInvalidCharacters], false, string.Empty);
            }

            // Length counts runes rather than UTF-16 chars, so an emoji stored as a surrogate pair
            // counts once. The short and long checks exclude each other, so at most one of them is
            // added.
            var length = normalized.EnumerateRunes().Count();
            var violations = new List<string>();
            if (length < MinLength)
            {
                violations.Add(ViolationTooShort);
            }
            else if (length > MaxLength)
            {
                violations.Add(ViolationTooLong);
            }

            if (!string.IsNullOrWhiteSpace(normalizedEmail))
            {
                var compared = normalized.ToLowerInvariant();
                var email = normalizedEmail.Trim().ToLowerInvariant();
                var localPartEnd = email.IndexOf('@');
                var localPart = localPartEnd >= 0 ? email[..localPartEnd] : email;
                if (compared == email || compared == localPart)
                {
                    violations.Add(ViolationMatchesEmail);
                }
            }

            return new PasswordPolicyResult(violations.Count == 0, violations, false, normalized);
        }
    }
}
