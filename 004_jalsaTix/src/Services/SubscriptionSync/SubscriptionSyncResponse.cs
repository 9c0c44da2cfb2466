using System.Text.Json.Serialization;
using jalsaTix.Models;

namespace jalsaTix.Services.SubscriptionSync
{
    /// <summary>
    /// Represents the response from the subscription sync.
    /// </summary>
    [Preserve(AllMembers = true)]
    public sealed record SubscriptionSyncResponse
    {
        /// <summary>
        /// The unique identifier of the subscription.
        /// </summary>
        [JsonPropertyName("subscriptionId")]
        public string SubscriptionId { get; init; } = string.Empty;

        /// <summary>
        /// The type of subscription, "None" by default.
        /// </summary>
        [JsonPropertyName("subscriptionType")]
        public string SubscriptionType { get; init; } = "None";

        /// <summary>
        /// The expiration date of the subscription.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; init; }

        /// <summary>
        /// The timestamp of the last update to the subscription.
        /// </summary>
        [JsonPropertyName("updatedAt")]
        public DateTime? UpdatedAt { get; init; }

        /// <summary>
        /// The purchase ID associated with this subscription.
        /// </summary>
        [JsonPropertyName("purchaseId")]
        public string? PurchaseId { get; init; }

        /// <summary>
        /// The source of the subscription.
        /// </summary>
        [JsonPropertyName("source")]
        public string? Source { get; init; }

        /// <summary>
        /// Whether the subscription should automatically renew.
        /// </summary>
        [JsonPropertyName("autoRenew")]
        public bool AutoRenew { get; init; }

        /// <summary>
        /// Whether this is a trial subscription.
        /// </summary>
        [JsonPropertyName("isTrial")]
        public bool IsTrial { get; init; }

        /// <summary>
        /// Maximum number of devices allowed for this subscription.
        /// </summary>
        [JsonPropertyName("maxDevices")]
        public int MaxDevices { get; init; }

        /// <summary>
        /// Human-readable name of the subscription plan.
        /// </summary>
        [JsonPropertyName("subscriptionName")]
        public string? SubscriptionName { get; init; }
    }
}
