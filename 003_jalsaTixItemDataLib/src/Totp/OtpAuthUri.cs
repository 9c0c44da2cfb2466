/*
 * Classifies otpauth text and converts TOTP accounts to and from TotpAccountData. Parse runs a
 * fixed series of checks: absolute URI, migration scheme, otpauth scheme, hotp or totp host, then
 * secret, algorithm, digits and period from a case-insensitive query map. It returns the first
 * failing check as the result kind, and builds the account from the label and query only when
 * every check passes. Build goes the other way: an escaped issuer:account label, then secret,
 * issuer, algorithm, digits and period as query parameters. All members are static and share no
 * state.
 */
using System.Text;

namespace jalsaTix.ItemDataLib.Totp;

public sealed record TotpAccountData(string Issuer, string Account, string Secret, TotpParameters Parameters);

/// <summary>
/// Account is set only when Kind is TotpAccount. RawValue carries the whole input for Migration and
/// the offending raw text for UnsupportedAlgorithm and UnsupportedDigits; in every other case it is
/// null.
/// </summary>
public readonly record struct OtpAuthParseResult(OtpAuthParseKind Kind, TotpAccountData? Account, string? RawValue);

/// <summary>
/// Канонизация otpauth://. Входит только TOTP; HOTP,
/// migration и ошибки разбора — отдельные классы причин, без молчаливого
/// отбрасывания.
/// </summary>
public static class OtpAuthUri
{
    public static OtpAuthParseResult Parse(string? text)
    {
        // Null text, empty text, or text that is not an absolute URI all end here as NotOtpAuth.
        if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            return new OtpAuthParseResult(OtpAuthParseKind.NotOtpAuth, null, null);
        }

        // The migration scheme is tested before the plain otpauth scheme, and the untouched input
        // is handed back so the caller can process it separately.
        if (string.Equals(uri.Scheme, "otpauth-migration", StringComparison.OrdinalIgnoreCase))
        {
            return new OtpAuthParseResult(OtpAuthParseKind.Migration, null, text);
        }

        if (!string.Equals(uri.Scheme, "otpauth", StringComparison.OrdinalIgnoreCase))
        {
            return new OtpAuthParseResult(OtpAuthParseKind.NotOtpAuth, null, null);
        }

        // HOTP URIs are recognised but not parsed, so the caller can report them separately from
        // unrelated links.
        if (string.Equals(uri.Host, "hotp", StringComparison.OrdinalIgnoreCase))
        {
            return new OtpAuthParseResult(OtpAuthParseKind.Hotp, null, null);
        }

        if (!string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
        {
            return new OtpAuthParseResult(OtpAuthParseKind.NotOtpAuth, null, null);
        }

        // Keys match case-insensitively. If a key repeats, the last occurrence wins.
        var query = ParseQuery(uri.Query);

        if (!query.TryGetValue("secret", out var rawSecret))
        {
            return new OtpAuthParseResult(OtpAuthParseKind.MissingSecret, null, null);
        }

        // The normalized secret, not the raw one, is validated and later stored in the account.
        var secret = TotpSecret.Normalize(rawSecret);
        if (TotpSecret.Validate(secret) != TotpSecretStatus.Valid)
        {
            return new OtpAuthParseResult(OtpAuthParseKind.InvalidSecret, null, null);
        }

        // A missing algorithm key leaves rawAlgorithm null, and ParseAlgorithm decides what that
        // means. A null result rejects the URI and echoes the raw text.
        query.TryGetValue("algorithm", out var rawAlgorithm);
        var algorithm = TotpParameterRules.ParseAlgorithm(rawAlgorithm);
        if (algorithm is null)
        {
            return new OtpAuthParseResult(OtpAuthParseKind.UnsupportedAlgorithm, null, rawAlgorithm);
        }

        // The default applies only when the key is absent. For example, "digits=abc" fails
        // int.TryParse and returns UnsupportedDigits with "abc".
        var digits = TotpParameters.Default.Digits;
        if (query.TryGetValue("digits", out var rawDigits))
        {
            if (!int.TryParse(rawDigits, out digits) || !TotpParameterRules.IsAllowedDigits(digits))
            {
                return new OtpAuthParseResult(OtpAuthParseKind.UnsupportedDigits, null, rawDigits);
            }
        }

        var period = TotpParameters.Default.Period;
        if (query.TryGetValue("period", out var rawPeriod))
        {
            // Unlike digits, an invalid period carries no raw value in the result.
            if (!int.TryParse(rawPeriod, out period) || !TotpParameterRules.IsValidPeriod(period))
            {
                return new OtpAuthParseResult(OtpAuthParseKind.InvalidPeriod, null, null);
            }
        }

        // The label is read from AbsolutePath, which is still percent-escaped, so splitting on ':'
        // happens before unescaping.
        var (issuer, account) = ParseLabel(uri.AbsolutePath, query);
        var parameters = new TotpParameters(algorithm.Value, digits, period);
        var data = new TotpAccountData(issuer, account, secret, parameters);
        return new OtpAuthParseResult(OtpAuthParseKind.TotpAccount, data, null);
    }

    /// <summary>
    /// Каноническая сборка otpauth://totp.
    /// </summary>
    public static string Build(TotpAccountData data)
    {
        var label = BuildLabel(data.Issuer, data.Account);
        var builder = new StringBuilder();
        // The label comes pre-escaped from BuildLabel. The secret is appended as is, without
        // escaping.
        builder.Append("otpauth://totp/").Append(label);
        builder.Append("?secret=").Append(data.Secret);
        // Issuer is written to the query only when non-empty. This lets ParseLabel recognise an
        // issuer-only label on the way back.
        if (!string.IsNullOrEmpty(data.Issuer))
        {
            builder.Append("&issuer=").Append(Uri.EscapeDataString(data.Issuer));
        }

        builder.Append("&algorithm=").Append(TotpParameterRules.StorageName(data.Parameters.Algorithm));
        builder.Append("&digits=").Append(data.Parameters.Digits);
        builder.Append("&period=").Append(data.Parameters.Period);
        return builder.ToString();
    }

    private static string BuildLabel(string? issuer, string? account)
    {
        // With no issuer, the label is just the escaped account. For example, account "a b"
        // becomes "a%20b", and if both are empty the label is empty.
        if (string.IsNullOrEmpty(issuer))
        {
            return Uri.EscapeDataString(account ?? string.Empty);
        }

        if (string.IsNullOrEmpty(account))
        {
            return Uri.EscapeDataString(issuer);
        }

        return Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
    }

    /// <summary>Имя ищется в предварительно экранированном виде (AbsolutePath).</summary>
    private static (string? Issuer, string Account) ParseLabel(
        string rawAbsolutePath,
        IReadOnlyDictionary<string, string> query)
    {
        var path = rawAbsolutePath.TrimStart('/');
        query.TryGetValue("issuer", out var queryIssuer);

        // The split uses the first colon, so any later colons remain part of the account. An
        // issuer given in the query overrides the one in the label.
        var colon = path.IndexOf(':');
        if (colon >= 0)
        {
            var labelIssuer = Uri.UnescapeDataString(path[..colon]);
            var labelAccount = Uri.UnescapeDataString(path[(colon + 1)..]);
            return (queryIssuer ?? labelIssuer, labelAccount);
        }

        var unescaped = Uri.UnescapeDataString(path);

        // Without a colon, the whole path is the account unless it equals the query issuer. For
        // example, Build with issuer "Example" and an empty account writes path "Example" and
        // issuer=Example, which parses back to an empty account.
        return (queryIssuer ?? string.Empty, unescaped == queryIssuer ? string.Empty : unescaped);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
        {
            return result;
        }

        // Empty segments are dropped. A pair with no '=' becomes a key with an empty value.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            var key = index >= 0 ? pair[..index] : pair;
            var value = index >= 0 ? pair[(index + 1)..] : string.Empty;
            result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
        }

        return result;
    }
}
