using System;
using System.Globalization;
using Microsoft.Maui.Storage;

namespace jalsaTix.Services;

/// <summary>Состояние согласия на аналитику: по умолчанию сбор включён (opt-out).</summary>
public static class AnalyticsConsentService
{
    private const string KeyConsent = "analytics_consent";

    private const string KeyConsentAt = "analytics_consent_at";

    private const string KeyFormVersion = "analytics_consent_form_version";

    /// <summary>Версия текста аналитической политики.</summary>
    public const string CurrentFormVersion = "1.0";

    /// <summary>Происходит при изменении согласия (для выключателя).</summary>
    public static event EventHandler<bool>? ConsentChanged;

    /// <summary>Сбор аналитики включён.</summary>
    public static bool IsGranted => Preferences.Default.Get(KeyConsent, true);

    /// <summary>Согласие уже было задано явно.</summary>
    public static bool IsAsked => Preferences.Default.ContainsKey(KeyConsent);

    /// <summary>Момент последнего изменения; <c>null</c> — отметки нет.</summary>
    public static DateTime? ConsentAt
    {
        get
        {
            // Stored in round-trip "o" format as UTC, and parsed back with RoundtripKind so the
            // kind is kept.
            return DateTime.TryParse(Preferences.Default.Get(KeyConsentAt, string.Empty),
                       CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at
                : null;
        }
    }

    /// <summary>Версия текста политики, которую видел пользователь; <c>null</c> — отметки нет.</summary>
    public static string? ConsentFormVersion => Preferences.Default.Get<string?>(KeyFormVersion, null);

    /// <summary>Включить сбор.</summary>
    public static void Grant()
    {
        SetConsent(true);
    }

    /// <summary>Отключить сбор.</summary>
    public static void Revoke()
    {
        SetConsent(false);
    }

    private static void SetConsent(bool granted)
    {
        Preferences.Default.Set(KeyConsent, granted);
        // Every change records its UTC time and the form version shown, alongside the flag.
        Preferences.Default.Set(KeyConsentAt, DateTime.UtcNow.ToString("o"));
        Preferences.Default.Set(KeyFormVersion, CurrentFormVersion);
        // The sender is null because the class is static; handlers receive the new value.
        ConsentChanged?.Invoke(null, granted);
    }
}
