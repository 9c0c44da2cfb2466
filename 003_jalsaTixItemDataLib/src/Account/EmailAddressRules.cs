using System;
using System.Linq;

namespace jalsaTix.ItemDataLib.Account
{
    /// <summary>
    /// Local check and normal form of an account e-mail address before it is sent to the server.
    /// </summary>
    public static class EmailAddressRules
    {
        /// <summary>RFC 5321 path limit for a whole address.</summary>
        public const int MaxLength = 254;

        /// <summary>RFC 5321 limit for the part before '@'.</summary>
        public const int MaxLocalPartLength = 64;

        /// <summary>
        /// Trims the input and lower-cases it (invariant). The result must have exactly one '@', a
        /// non-empty local part of at most 64 characters, and a domain of dot-separated labels
        /// (letters, digits, hyphens, no hyphen at either end) with at least two labels; no
        /// whitespace or control characters anywhere. <paramref name="normalized"/> is empty on
        /// failure.
        /// </summary>
        public static bool TryNormalize(string? email, out string normalized, out EmailValidationError error)
        {
            normalized = string.Empty;
            var candidate = email?.Trim() ?? string.Empty;
            if (candidate.Length == 0)
            {
                error = EmailValidationError.Empty;
                return false;
            }

            if (candidate.Length > MaxLength)
            {
                error = EmailValidationError.TooLong;
                return false;
            }

            candidate = candidate.ToLowerInvariant();
            var at = candidate.IndexOf('@');
            if (at <= 0 || at != candidate.LastIndexOf('@') || at > MaxLocalPartLength
                || candidate.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
                || !IsValidLocalPart(candidate[..at]) || !IsValidDomain(candidate[(at + 1)..]))
            {
                error = EmailValidationError.InvalidFormat;
                return false;
            }

            normalized = candidate;
            error = EmailValidationError.None;
            return true;
        }

        /// <summary>True when <see cref="TryNormalize"/> accepts the address.</summary>
        public static bool IsAcceptable(string? email) => TryNormalize(email, out _, out _);

        // No leading, trailing or doubled dot; quoted local parts are not accepted.
        private static bool IsValidLocalPart(string local) =>
            !local.StartsWith('.') && !local.EndsWith('.') && !local.Contains("..")
            && local.All(c => c > 0x7F || char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-/=?^_`{|}~.".Contains(c));

        private static bool IsValidDomain(string domain)
        {
            var labels = domain.Split('.');
            return labels.Length >= 2
                   && labels.All(label => label.Length is > 0 and <= 63
                                          && label[0] != '-' && label[^1] != '-'
                                          && label.All(c => c > 0x7F || char.IsAsciiLetterOrDigit(c) || c == '-'));
        }
    }
}
