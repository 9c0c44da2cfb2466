/*
 * Defines the wire shapes for starting a payment and polling its status with the backend, mapped
 * to camelCase JSON names, plus an app-side result type. The init request carries the chosen
 * subscription, the auto-renew flag and an optional email and consent version. The init response
 * returns an order id and a payment URL. Error bodies and status replies echo the subscription id.
 * TBankInitPaymentResult has no JSON names or Preserve marker; it bundles success, the ids, an
 * error code and the HTTP status for callers.
 */
using System.Text.Json.Serialization;

namespace jalsaTix.Models
{
    [Preserve(AllMembers = true)]
    public sealed class TBankInitPaymentRequest
    {
        [JsonPropertyName("subscriptionId")]
        public string SubscriptionId { get; init; } = string.Empty;

        [JsonPropertyName("subscriptionType")]
        public string SubscriptionType { get; init; } = string.Empty;

        /// <summary>
        /// AutoRenew is a non-nullable bool, so it is serialized as false when it is not set.
        /// </summary>
        [JsonPropertyName("autoRenew")]
        public bool AutoRenew { get; init; }

        /// <summary>
        /// A null email or consent version is written as JSON null unless the serializer options
        /// ignore nulls.
        /// </summary>
        [JsonPropertyName("customerEmail")]
        public string? CustomerEmail { get; init; }

        [JsonPropertyName("consentFormVersion")]
        public string? ConsentFormVersion { get; init; }
    }

    [Preserve(AllMembers = true)]
    public sealed class TBankInitPaymentResponse
    {
        [JsonPropertyName("orderId")]
        public string OrderId { get; init; } = string.Empty;

        [JsonPropertyName("paymentUrl")]
        public string PaymentUrl { get; init; } = string.Empty;
    }

    [Preserve(AllMembers = true)]
    public sealed class TBankApiErrorResponse
    {
        [JsonPropertyName("error")]
        public string? Error { get; init; }

        [JsonPropertyName("message")]
        public string? Message { get; init; }

        [JsonPropertyName("subscriptionId")]
        public string? SubscriptionId { get; init; }
    }

    public sealed class TBankInitPaymentResult
    {
        public bool Success { get; init; }
        public string? OrderId { get; init; }
        public string? PaymentUrl { get; init; }
        public string? ErrorCode { get; init; }
        public int HttpStatusCode { get; init; }
    }

    [Preserve(AllMembers = true)]
    public sealed class TBankPaymentStatusResponse
    {
        [JsonPropertyName("orderId")]
        public string OrderId { get; init; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; init; } = string.Empty;

        /// <summary>
        /// Итог платежа, возвращённый бэкендом. По умолчанию "pending".
        /// </summary>
        [JsonPropertyName("outcome")]
        public string Outcome { get; init; } = "pending";

        [JsonPropertyName("subscriptionId")]
        public string SubscriptionId { get; init; } = string.Empty;

        [JsonPropertyName("subscriptionType")]
        public string SubscriptionType { get; init; } = string.Empty;

        [JsonPropertyName("paymentId")]
        public string? PaymentId { get; init; }

        /// <summary>
        /// ExpiresAt stays null when the status reply omits it or sends JSON null.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; init; }
    }
}
