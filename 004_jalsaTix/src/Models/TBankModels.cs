/*
 * Holds string constants for donation payment initialization error codes and purchase outcomes, so
 * callers compare against named values instead of literals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace jalsaTix.Models;

/// <summary>Коды ошибок инициализации донатного платежа.</summary>
public static class TBankInitErrorCode
{
    /// <summary>
    /// Codes are lowercase snake_case strings, so they must match the received value exactly.
    /// </summary>
    public const string TariffNotAvailable = "tariff_not_available";
    public const string ActiveSubscriptionExists = "active_subscription_exists";
    public const string EmailRequired = "email_required";
    public const string InvalidEmail = "invalid_email";
}

/// <summary>Исход покупки.</summary>
public static class TBankPurchaseOutcome
{
    public const string Pending = "pending";
    public const string Success = "success";
    public const string Failed = "failed";
}
