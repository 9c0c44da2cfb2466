using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace jalsaTix.ItemDataLib.Diagnostics;

public static class SentryPiiScrubber
{
    public const string RedactedPlaceholder = "[redacted]";

    public static readonly IReadOnlyList<string> SensitiveKeyFragments = new[]
    {
        "password", "pin", "token", "secret", "dek", "kek", "master",
        "totp", "seed", "otpauth", "authorization", "cookie"
    };

    // Secret-форматные фрагменты в value: otpauth:// URI и длинные base64-подобные
    // последовательности (>=32 символов), в том числе внутри фраз.
    private static readonly Regex OtpAuthUriPattern =
        new(@"otpauth://\S+", RegexOptions.Compiled);
    private static readonly Regex Base64LikePattern =
        new(@"(?<![A-Za-z0-9+/=])[A-Za-z0-9+/]{32,}={0,2}(?![A-Za-z0-9+/=])", RegexOptions.Compiled);

    /// <summary>
    /// Matching is substring and case-insensitive, so "Spinner" or "shipping" also match "pin" and
    /// get redacted.
    /// </summary>
    public static bool IsSensitiveKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        foreach (string fragment in SensitiveKeyFragments)
        {
            if (key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Если ключ secret-ассоциированный (<c>IsSensitiveKey</c>) — значение целиком заменяется
    /// плейсхолдером. Для обычного ключа значение проходит <c>ScrubText</c>.
    /// </summary>
    public static string ScrubByKey(string key, string value)
    {
        // Null passes through as null even for sensitive keys, so callers must accept a null
        // result.
        if (value is null)
        {
            return null!;
        }
        if (IsSensitiveKey(key))
        {
            return RedactedPlaceholder;
        }
        return ScrubText(value);
    }

    /// <summary>
    /// Scrub без знания ключа: заменяет только secret-форматные фрагменты, остальной текст
    /// остаётся нетронутым. OTP URI заменяются раньше base64-подобных последовательностей.
    /// </summary>
    public static string ScrubText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null text becomes an empty string here, unlike ScrubByKey, which returns null.
            return text ?? string.Empty;
        }
        // The URI must go first; otherwise its secret parameter could be replaced alone and leave
        // the rest of the URI visible.
        string scrubbed = OtpAuthUriPattern.Replace(text, RedactedPlaceholder);
        // The lookarounds stop a match from starting or ending inside a longer run, e.g. 31
        // characters plus '=' is left alone.
        scrubbed = Base64LikePattern.Replace(scrubbed, RedactedPlaceholder);
        return scrubbed;
    }
}
