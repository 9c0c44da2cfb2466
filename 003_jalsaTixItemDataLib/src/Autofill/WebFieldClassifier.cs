using System;
using System.Collections.Generic;

namespace jalsaTix.ItemDataLib.Autofill;

/// <summary>
/// Чистая классификация web-полей по эвристикам (атрибуты + кириллические ключевые слова).
/// Без платформенных зависимостей.
/// </summary>
public static class WebFieldClassifier
{
    // Только строчная форма: проверки используют Contains(value, OrdinalIgnoreCase)
    /// <summary>Ключевые слова поля пароля.</summary>
    private static readonly string[] PasswordKeywords =
        ["password", "пароль", "pass-field", "passwd", "pwd", "pass"];

    /// <summary>Ключевые слова поля логина/пользователя/телефона.</summary>
    private static readonly string[] UsernameKeywords =
        ["login", "username", "user", "логин", "пользователь", "account", "аккаунт", "учетн",
         "учётн", "customer_name", "client", "клиент", "signin", "sign-in", "sign_in", "phone",
         "телефон", "mobile", "моб", "identifier", "identity", "auth"];

    /// <summary>Ключевые слова поля e-mail.</summary>
    private static readonly string[] EmailKeywords =
        ["email", "e-mail", "mail", "почта", "электронная"];

    /// <summary>Ключевые слова поля поиска (<c>&lt;input type=search&gt;</c>).</summary>
    private static readonly string[] SearchKeywords =
        ["search", "find", "поиск", "искать"];

    /// <summary>Признак наличия маркеров поля пароля.</summary>
    public static bool HasPasswordKeyword(string? value) => ContainsAny(value, PasswordKeywords);

    /// <summary>Признак наличия маркеров поля логина.</summary>
    public static bool HasUsernameKeyword(string? value) => ContainsAny(value, UsernameKeywords);

    /// <summary>Признак наличия маркеров поля e-mail.</summary>
    public static bool HasEmailKeyword(string? value) => ContainsAny(value, EmailKeywords);

    /// <summary>Признак наличия маркеров поля поиска.</summary>
    public static bool HasSearchKeyword(string? value) => ContainsAny(value, SearchKeywords);

    private static bool ContainsAny(string? value, string[] keywords)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        foreach (var keyword in keywords)
        {
            // This is substring matching, so "user" also hits "username_input" and "pass" hits any
            // name containing it.
            if (value.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Классификация по HTML-атрибутам поля, упорядоченная так, что явный autocomplete-тип
    /// побеждает эвристики по type, имени/id и placeholder.
    /// </summary>
    public static WebFieldType? ClassifyByHtmlAttributes(IReadOnlyDictionary<string, string>? attributes)
    {
        // No attributes means the field is unclassified, not an error.
        if (attributes is null || attributes.Count == 0)
            return null;

        var token = ClassifyAutocompleteToken(GetAttribute(attributes, "autocomplete"));
        if (token is not null)
            return token;

        // Only password and email are decided by type. "text" and other values fall through to the
        // keyword heuristics.
        var fromType = ClassifyType(GetAttribute(attributes, "type"));
        if (fromType is not null)
            return fromType;

        var name = GetAttribute(attributes, "name");
        var id = GetAttribute(attributes, "id");
        // Password is checked before email and username because names often combine markers.
        // "user_password" becomes Password, and "user_email" becomes Email.
        if (HasPasswordKeyword(name) || HasPasswordKeyword(id)) return WebFieldType.Password;
        if (HasEmailKeyword(name) || HasEmailKeyword(id)) return WebFieldType.Email;
        if (HasUsernameKeyword(name) || HasUsernameKeyword(id)) return WebFieldType.Username;

        // The placeholder is consulted only after name and id, so keywords in those two take
        // precedence over the visible hint.
        var placeholder = GetAttribute(attributes, "placeholder");
        if (HasPasswordKeyword(placeholder)) return WebFieldType.Password;
        if (HasEmailKeyword(placeholder)) return WebFieldType.Email;
        if (HasUsernameKeyword(placeholder)) return WebFieldType.Username;

        return null;
    }

    // Отсутствующий атрибут даёт null
    private static string? GetAttribute(IReadOnlyDictionary<string, string> attributes, string key)
        => attributes.TryGetValue(key, out var value) ? value : null;

    public static WebFieldType? ClassifyAutocompleteToken(string? autocomplete)
    {
        if (string.IsNullOrWhiteSpace(autocomplete))
            return null;
        // Case is normalised here, so "Current-Password" is treated as a password token. Tokens
        // split on spaces only.
        var tokens = autocomplete.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // специфичность токена определяется последним: «section-main current-password» → пароль, а не section-main
        var token = tokens.Length > 0 ? tokens[^1] : string.Empty;
        return token switch
        {
            "current-password" or "new-password" or "password" => WebFieldType.Password,
            // телефон/tel — частая маска для логина: банки и соцсети принимают и номер, и почту
            "username" or "account" or "tel" => WebFieldType.Username,
            "emailaddress" or "email" => WebFieldType.Email,
            _ => null,
        };
    }

    private static WebFieldType? ClassifyType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;
        // Surrounding spaces and case are ignored, so " EMAIL " still maps to Email.
        return type.Trim().ToLowerInvariant() switch
        {
            "password" => WebFieldType.Password,
            "email" => WebFieldType.Email,
            _ => null,
        };
    }
}
