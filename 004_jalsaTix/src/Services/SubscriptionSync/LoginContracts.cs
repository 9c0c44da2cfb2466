/*
 * Defines the JSON shapes for subscription sync and login calls, plus a small result type for
 * callers. Each wire record maps its properties to camelCase keys through JsonPropertyName. The
 * init-only setters let System.Text.Json fill the records after running their property
 * initializers. LoginResult is not a wire record; it pairs a LoginStatus with an optional
 * LinkOfferDto.
 */
using jalsaTix.ItemDataLib.Account;
using jalsaTix.Models;
using System.Text.Json.Serialization;

namespace jalsaTix.Services.SubscriptionSync;

[Preserve(AllMembers = true)]
public sealed record SubscriptionSyncRequest
{
    [JsonPropertyName("appId")]
    public string? AppId { get; init; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("installationKey")]
    public string? InstallationKey { get; init; }

    /// <summary>
    /// If the JSON omits these keys, the initializers leave "" and "None" in place, but an explicit
    /// JSON null overwrites them with null.
    /// </summary>
    [JsonPropertyName("subscriptionId")]
    public string? SubscriptionId { get; init; } = String.Empty;

    [JsonPropertyName("subscriptionType")]
    public string? SubscriptionType { get; init; } = "None";

    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }

    [JsonPropertyName("startAt")]
    public DateTime? StartAt { get; init; }

    [JsonPropertyName("purchaseId")]
    public string? PurchaseId { get; init; }
}

[Preserve(AllMembers = true)]
public sealed record LoginRequest
{
    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("appId")]
    public string? AppId { get; init; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("installationKey")]
    public string? InstallationKey { get; init; }

    [JsonPropertyName("interactive")]
    public bool? Interactive { get; init; }

    [JsonPropertyName("declinedLinkOfferId")]
    public Guid? DeclinedLinkOfferId { get; init; }
}

[Preserve(AllMembers = true)]
public sealed record LoginResponse
{
    [JsonPropertyName("userId")]
    public Guid? UserId { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    /// <summary>
    /// Provider falls back to an empty string only when the key is absent.
    /// </summary>
    [JsonPropertyName("provider")]
    public string? Provider { get; init; } = String.Empty;

    /// <summary>
    /// These value-type properties are not nullable, so a missing key gives false or
    /// DateTime.MinValue, while a JSON null makes System.Text.Json throw.
    /// </summary>
    [JsonPropertyName("isNewUser")]
    public bool IsNewUser { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("loginMethod")]
    public string? LoginMethod { get; init; }

    [JsonPropertyName("linkOffer")]
    public LinkOfferDto? LinkOffer { get; init; }
}

/// <summary>
/// The implicit conversion lets a LoginResult be used where a LoginStatus is expected, which drops
/// LinkOffer; converting a null result throws NullReferenceException.
/// </summary>
public sealed record LoginResult(LoginStatus Status, LinkOfferDto? LinkOffer = null)
{
    public static implicit operator LoginStatus(LoginResult result) => result.Status;
}
