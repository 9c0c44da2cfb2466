using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace jalsaTix.ItemDataLib.Account
{
    /// <summary>
    /// Tokens of a jalsaTix session as the account API issues them (sign-in, code confirmation,
    /// refresh). All times are UTC.
    /// </summary>
    public sealed class SessionTokensDto
    {
        [JsonPropertyName("accessToken")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("accessTokenExpiresAt")]
        public DateTime AccessTokenExpiresAt { get; set; }

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; } = string.Empty;

        [JsonPropertyName("refreshTokenExpiresAt")]
        public DateTime RefreshTokenExpiresAt { get; set; }

        [JsonPropertyName("sessionExpiresAt")]
        public DateTime SessionExpiresAt { get; set; }
    }

    /// <summary>
    /// The server's hint, after an e-mail sign-in, that a VK ID could be linked to the account; only
    /// its presence matters to the app.
    /// </summary>
    public sealed class LinkSuggestionDto
    {
    }

    /// <summary>
    /// Result of an e-mail sign-in or of a confirmed code; Session is null when the server signs
    /// nobody in.
    /// </summary>
    public sealed class EmailAuthResultDto
    {
        [JsonPropertyName("session")]
        public SessionTokensDto? Session { get; set; }

        [JsonPropertyName("linkSuggestion")]
        public LinkSuggestionDto? LinkSuggestion { get; set; }
    }

    /// <summary>
    /// A confirmation code was mailed; another may be asked for after ResendAvailableInSeconds.
    /// </summary>
    public sealed class VerificationCodeSentDto
    {
        [JsonPropertyName("resendAvailableInSeconds")]
        public int ResendAvailableInSeconds { get; set; }
    }

    /// <summary>
    /// The server's e-mail auth feature flags.
    /// </summary>
    public sealed class EmailAuthAvailabilityDto
    {
        [JsonPropertyName("emailAuthEnabled")]
        public bool EmailAuthEnabled { get; set; }

        [JsonPropertyName("registrationEnabled")]
        public bool RegistrationEnabled { get; set; }

        [JsonPropertyName("linkingEnabled")]
        public bool LinkingEnabled { get; set; }

        [JsonPropertyName("loginEmailChangeEnabled")]
        public bool LoginEmailChangeEnabled { get; set; }
    }

    /// <summary>
    /// Short-lived token proving a fresh re-authentication, sent with a sensitive request.
    /// </summary>
    public sealed class ReauthResponseDto
    {
        [JsonPropertyName("reauthToken")]
        public string ReauthToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// One login method of the signed-in account; the server fills Email or DisplayName as the
    /// kind has one.
    /// </summary>
    public sealed class LoginMethodDto
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("linkedAt")]
        public DateTime LinkedAt { get; set; }

        [JsonPropertyName("canUnlink")]
        public bool CanUnlink { get; set; }
    }

    /// <summary>
    /// The account's login methods, the kind this session signed in with, and which kinds may
    /// still be added.
    /// </summary>
    public sealed class LoginMethodsDto
    {
        [JsonPropertyName("loginMethods")]
        public IReadOnlyList<LoginMethodDto> LoginMethods { get; set; } = Array.Empty<LoginMethodDto>();

        [JsonPropertyName("currentLoginMethod")]
        public string? CurrentLoginMethod { get; set; }

        [JsonPropertyName("canAddEmail")]
        public bool CanAddEmail { get; set; }

        [JsonPropertyName("canAddVkid")]
        public bool CanAddVkid { get; set; }
    }

    /// <summary>
    /// Adding an e-mail login started: a code went to the address, and FlowId names the flow the
    /// confirmation must quote.
    /// </summary>
    public sealed class AddEmailStartResponseDto
    {
        [JsonPropertyName("flowId")]
        public Guid? FlowId { get; set; }
    }

    public sealed class DismissLinkOfferResponseDto
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }
}
