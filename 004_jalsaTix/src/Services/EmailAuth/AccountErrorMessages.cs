/*
 * Turns an auth-service error into one localized string for display. GetMessage switches on the
 * error's Code. For a few codes it also reads RetryAfterSeconds, Reason, AttemptsLeft or
 * Violations to choose a template or fill one in. Codes not listed fall back to the server's
 * Message, or to the generic "unavailable" text. The other public methods are thin wrappers: the
 * string overload wraps a bare code in an AuthApiError and reuses GetMessage, while local
 * email-validation and password-policy results go through their own small switches.
 */
using System.Linq;
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Resources;

namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// Сопоставление кодов и полей ошибок auth-сервиса с локализованными текстами.
/// Маппинг идёт от кода, причины, числа оставшихся попыток, времени ожидания
/// и списка нарушений из <see cref="AuthApiError"/>.
/// </summary>
public static class AccountErrorMessages
{
    /// <summary>Локализованное сообщение для ошибки запроса к auth-сервису.</summary>
    public static string GetMessage(AuthApiError? error)
    {
        // A null error gets the same generic text as an unknown code that arrives without a server
        // message.
        if (error is null)
            return AppResource.EmailAuthUnavailable;

        // Codes are matched as exact, case-sensitive strings. A code with no matching case leaves
        // the switch and reaches the fallback below.
        switch (error.Code)
        {
            case "invalid_credentials":
                return AppResource.EmailInvalidCredentials;

            case "password_login_locked":
                // Seconds become whole minutes by integer division, so 150 s shows 2, and anything
                // under 60 s is raised to 1. With no RetryAfterSeconds, the 900 s default shows 15
                // minutes.
                var lockMinutes = Math.Max(1, (error.RetryAfterSeconds ?? 900) / 60);
                return string.Format(AppResource.EmailLoginLocked, lockMinutes);

            case "too_many_requests":
                // Same conversion with a 60 s default, so a missing value shows 1 minute, and 59 s
                // gives 0, which is raised to 1.
                var waitMinutes = Math.Max(1, (error.RetryAfterSeconds ?? 60) / 60);
                return string.Format(AppResource.EmailTooManyRequests, waitMinutes);

            case "user_blocked":
                return AppResource.EmailAccountBlocked;

            case "email_delivery_unavailable":
                return AppResource.EmailDeliveryUnavailable;

            case "email_auth_disabled":
                return AppResource.EmailAuthUnavailable;

            case "service_busy":
            case "merge_failed":
                return AppResource.EmailAuthServiceBusy;

            case "invalid_email":
                // Only the reason "too_long" selects the length message. Any other reason, or a
                // null one, gets the generic invalid-address text.
                if (error.Reason is "too_long")
                    return AppResource.EmailAddressTooLong;
                return AppResource.EmailInvalidAddress;

            case "consent_required":
                return AppResource.EmailConsentRequired;

            case "invalid_code_format":
                return AppResource.EmailCodeInvalidFormat;

            case "invalid_code":
                // The remaining-attempts count is inserted only when the server sent it. Without
                // it, the code-format text is reused.
                if (error.AttemptsLeft is int attempts)
                    return string.Format(AppResource.EmailCodeInvalid, attempts);
                return AppResource.EmailCodeInvalidFormat;

            case "code_expired":
                return AppResource.EmailCodeExpired;

            case "code_attempts_exhausted":
                return AppResource.EmailCodeAttemptsExhausted;

            case "password_policy_violation":
                // Violations are checked in a fixed priority order: too short, too long, matches
                // email, common, invalid characters. The first match wins, so a list ["common",
                // "too_short"] reports "too short". The aliases "common" and "invalid_chars" are
                // accepted here as well.
                if (error.Violations is { Count: > 0 } pwdViolations)
                {
                    if (pwdViolations.Contains("too_short") || pwdViolations.Contains("too_short"))
                        return AppResource.EmailPasswordTooShort;
                    if (pwdViolations.Contains("too_long") || pwdViolations.Contains("too_long"))
                        return AppResource.EmailPasswordTooLong;
                    if (pwdViolations.Contains("matches_email") || pwdViolations.Contains("matches_email"))
                        return AppResource.EmailPasswordMatchesEmail;
                    if (pwdViolations.Contains("common_password") ||
                        pwdViolations.Contains("common_password") ||
                        pwdViolations.Contains("common"))
                        return AppResource.EmailPasswordCommon;
                    if (pwdViolations.Contains("invalid_characters") ||
                        pwdViolations.Contains("invalid_characters") ||
                        pwdViolations.Contains("invalid_chars"))
                        return AppResource.EmailPasswordInvalidCharacters;
                }

                // A null or empty violation list, or one with no recognized code, falls back to
                // the too-short text.
                return AppResource.EmailPasswordTooShort;

            // A rejected current password reuses the login credentials text.
            case "invalid_password":
            case "invalid_current_password":
                return AppResource.EmailInvalidCredentials;

            case "login_method_last":
                return AppResource.LoginMethodLastCannotUnlink;

            case "session_expired":
            case "session_revoked":
                return AppResource.SessionEndedMessage;

            case "identity_unlinked":
                return AppResource.LoginMethodUnlinkedMessage;
        }

        // Неизвестный код: показываем message с сервера, если он есть, иначе — нейтральное.
        if (!string.IsNullOrWhiteSpace(error.Message))
            return error.Message;

        return AppResource.EmailAuthUnavailable;
    }

    /// <summary>Сообщение для локальной ошибки валидации email.</summary>
    public static string GetEmailValidationMessage(EmailValidationError error) =>
        error switch
        {
            EmailValidationError.TooLong => AppResource.EmailAddressTooLong,
            _ => AppResource.EmailInvalidAddress
        };

    /// <summary>Сообщение для нарушения правил надёжности пароля по коду правила.</summary>
    public static string GetPasswordViolationMessage(string violationCode) =>
        violationCode switch
        {
            "too_short" => AppResource.EmailPasswordTooShort,
            "too_long" => AppResource.EmailPasswordTooLong,
            "common_password" => AppResource.EmailPasswordCommon,
            "matches_email" => AppResource.EmailPasswordMatchesEmail,
            "invalid_characters" => AppResource.EmailPasswordInvalidCharacters,
            _ => AppResource.EmailPasswordTooShort
        };

    /// <summary>Возвращает локализованное сообщение для ошибки API по AuthApiError.</summary>
    public static string GetErrorMessage(AuthApiError? error) => GetMessage(error);

    /// <summary>Возвращает локализованное сообщение для ошибки API по строковому коду.</summary>
    public static string GetErrorMessage(string? errorCode)
    {
        // Null or empty codes stop here. A whitespace-only code is not caught and goes on to
        // GetMessage.
        if (string.IsNullOrEmpty(errorCode))
            return AppResource.EmailAuthUnavailable;
        // Status 400 is fixed and the last six arguments are null, so GetMessage sees only what
        // the code string itself carries.
        return GetMessage(new AuthApiError(400, errorCode, errorCode, null, null, null, null, null, null));
    }

    /// <summary>Возвращает сообщение для ошибки PasswordPolicyResult.</summary>
    public static string GetPasswordPolicyErrorMessage(PasswordPolicyResult result)
    {
        // Only the first violation in the list is reported, and it is mapped by
        // GetPasswordViolationMessage. That method knows only the five canonical codes, so
        // "common" or "invalid_chars" there yield the too-short text.
        if (result.Violations is { Count: > 0 } v)
            return GetPasswordViolationMessage(v[0]);
        return AppResource.EmailPasswordTooShort;
    }

    /// <summary>Возвращает сообщение для ошибки EmailValidationError.</summary>
    public static string GetEmailValidationErrorMessage(EmailValidationError error) =>
        GetEmailValidationMessage(error);
}
