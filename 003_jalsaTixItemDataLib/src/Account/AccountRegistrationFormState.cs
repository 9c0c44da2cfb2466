/*
 * Combines email validation, the password policy and consent into one snapshot of a registration
 * form, and allows submission only when all three pass.
 */
using System;

namespace jalsaTix.ItemDataLib.Account
{
    public sealed record AccountRegistrationFormState(
        bool IsEmailValid,
        string NormalizedEmail,
        PasswordPolicyResult Password,
        bool IsConsentAccepted,
        bool CanSubmit)
    {
        public static AccountRegistrationFormState Evaluate(string? email, string? password, bool consentAccepted)
        {
            // The normalized email is handed to the password check, so a password equal to the
            // address or its local part is rejected.
            var emailValid = EmailAddressRules.TryNormalize(email, out var normalizedEmail, out _);
            var passwordResult = AccountPasswordPolicy.Evaluate(password, normalizedEmail);

            return new AccountRegistrationFormState(
                emailValid,
                normalizedEmail,
                passwordResult,
                consentAccepted,
                emailValid && passwordResult.IsValid && consentAccepted);
        }
    }
}
