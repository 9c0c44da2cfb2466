using System;
using System.Text.Json.Serialization;

namespace jalsaTix.ItemDataLib.Account
{
    /// <summary>
    /// One login method of an account in a merge summary; Kind is the raw kind string
    /// ("email", "vkid", "google"), and the server fills whichever of the two details applies.
    /// </summary>
    public sealed class SummaryLoginMethodDto
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonPropertyName("maskedEmail")]
        public string? MaskedEmail { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }
    }

    /// <summary>
    /// Subscription counts of an account by state, as a merge summary shows them.
    /// </summary>
    public sealed class SubscriptionsSummaryDto
    {
        [JsonPropertyName("active")]
        public int Active { get; set; }

        [JsonPropertyName("expired")]
        public int Expired { get; set; }

        [JsonPropertyName("canceled")]
        public int Canceled { get; set; }

        [JsonPropertyName("refunded")]
        public int Refunded { get; set; }
    }

    /// <summary>
    /// The account a link attempt ended on, when it ended without a merge.
    /// </summary>
    public sealed class AccountInfoDto
    {
        [JsonPropertyName("userId")]
        public Guid UserId { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }
    }
}
