/*
 * Declares the JSON response shapes for account linking, merging and plain status replies, mapped
 * to camelCase names through JsonPropertyName for System.Text.Json. Collections default to empty
 * arrays, nested summaries to new instances and strings to empty, so a field missing from the
 * payload leaves a non-null value. Missing Guid and DateTime fields stay at their defaults.
 * LinkResultDto is the composite reply: a result string plus optional account, merge-summary and
 * merge-result parts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace jalsaTix.ItemDataLib.Account
{
    public sealed class AccountSummaryDto
    {
        [JsonPropertyName("installations")]
        public int Installations { get; set; }

        /// <summary>
        /// Typed as an int, not a bool, so the payload value must be a JSON number for
        /// deserialization to succeed.
        /// </summary>
        [JsonPropertyName("autoRenewEnabled")]
        public int AutoRenewEnabled { get; set; }

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("loginMethods")]
        public IReadOnlyList<SummaryLoginMethodDto> LoginMethods { get; set; } = Array.Empty<SummaryLoginMethodDto>();

        [JsonPropertyName("subscriptions")]
        public SubscriptionsSummaryDto Subscriptions { get; set; } = new SubscriptionsSummaryDto();
    }

    /// <summary>
    /// Holds the summaries of both accounts side by side, plus warnings, the merge flow id and its
    /// expiry time.
    /// </summary>
    public sealed class MergeSummaryDto
    {
        [JsonPropertyName("current")]
        public AccountSummaryDto Current { get; set; } = new AccountSummaryDto();

        [JsonPropertyName("other")]
        public AccountSummaryDto Other { get; set; } = new AccountSummaryDto();

        [JsonPropertyName("warnings")]
        public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();

        [JsonPropertyName("mergeFlowId")]
        public Guid MergeFlowId { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Reports a finished merge: the surviving and absorbed user ids, and a count of each kind of
    /// record moved. Installations are counted separately as moved or merged.
    /// </summary>
    public sealed class MergeResultDto
    {
        [JsonPropertyName("survivorUserId")]
        public Guid SurvivorUserId { get; set; }

        [JsonPropertyName("absorbedUserId")]
        public Guid AbsorbedUserId { get; set; }

        [JsonPropertyName("silent")]
        public bool Silent { get; set; }

        [JsonPropertyName("subscriptionsMoved")]
        public int SubscriptionsMoved { get; set; }

        [JsonPropertyName("installationsMoved")]
        public int InstallationsMoved { get; set; }

        [JsonPropertyName("installationsMerged")]
        public int InstallationsMerged { get; set; }

        [JsonPropertyName("ordersMoved")]
        public int OrdersMoved { get; set; }

        [JsonPropertyName("consentsMoved")]
        public int ConsentsMoved { get; set; }

        [JsonPropertyName("loginMethodsMoved")]
        public int LoginMethodsMoved { get; set; }

        [JsonPropertyName("mergedAt")]
        public DateTime MergedAt { get; set; }
    }

    public sealed class LinkResultDto
    {
        /// <summary>
        /// Result is a plain string rather than an enum, so any value from the server deserializes
        /// without error. Which of the nullable parts is filled depends only on the payload.
        /// </summary>
        [JsonPropertyName("result")]
        public string Result { get; set; } = string.Empty;

        [JsonPropertyName("account")]
        public AccountInfoDto? Account { get; set; }

        [JsonPropertyName("merge")]
        public MergeSummaryDto? Merge { get; set; }

        [JsonPropertyName("mergeResult")]
        public MergeResultDto? MergeResult { get; set; }
    }

    /// <summary>
    /// OfferId and ExpiresAt fall back to Guid.Empty and DateTime.MinValue when absent, so a
    /// missing field is not detected automatically.
    /// </summary>
    public sealed class LinkOfferDto
    {
        [JsonPropertyName("maskedEmail")]
        public string MaskedEmail { get; set; } = string.Empty;

        [JsonPropertyName("offerId")]
        public Guid OfferId { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTime ExpiresAt { get; set; }

        [JsonPropertyName("vkAccountExists")]
        public bool VkAccountExists { get; set; }
    }

    public sealed class DismissLinkSuggestionResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }

    public sealed class MergeCancelResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each status reply carries only strings, and this one also includes a Kind string next to its
    /// status.
    /// </summary>
    public sealed class UnlinkLoginMethodResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;
    }

    public sealed class LogoutResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }

    public sealed class PasswordResetResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }

    public sealed class ChangePasswordResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }
}
