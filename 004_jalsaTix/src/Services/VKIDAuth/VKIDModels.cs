/*
 * These are records that System.Text.Json fills from VK ID replies, with JsonPropertyName
 * attributes mapping the snake_case JSON names onto properties. The properties are init-only, and
 * fields missing from the reply keep their defaults: empty token strings, "Bearer" for the token
 * type, and zero for numbers. Error and error_description are on the records, so an error reply
 * deserializes into the same type and does not fail.
 */
using System.Text.Json.Serialization;
using jalsaTix.Models;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Result of VK ID token exchange operations.
/// </summary>
[Preserve(AllMembers = true)]
public sealed record VKIDTokenExchangeResult
{
    /// <summary>
    /// Defaults to empty rather than null, so the OAuthTokenResponse conversion never copies a null
    /// token when the field is absent.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = string.Empty;

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; } = string.Empty;

    [JsonPropertyName("id_token")]
    public string IdToken { get; init; } = string.Empty;

    /// <summary>
    /// Stays "Bearer" when the reply omits token_type.
    /// </summary>
    [JsonPropertyName("token_type")]
    public string TokenType { get; init; } = "Bearer";

    /// <summary>
    /// Stays 0 when absent, and that 0 is what gets copied into the converted response.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    /// <summary>
    /// A non-numeric user_id makes deserialization throw, which the client turns into a null
    /// result.
    /// </summary>
    [JsonPropertyName("user_id")]
    public long UserId { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("scope")]
    public string? Scope { get; init; }

    /// <summary>
    /// Set on error replies, while the token fields keep their empty defaults.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; init; }

    /// <summary>Convert to OAuthTokenResponse for OAuth2Session validation.</summary>
    public Services.Auth.OAuthTokenResponse ToOAuthTokenResponse() => new()
    {
        AccessToken = AccessToken,
        RefreshToken = RefreshToken,
        IdToken = IdToken,
        TokenType = TokenType,
        ExpiresIn = ExpiresIn
    };
}

/// <summary>
/// Generic response result from VK ID API endpoints (logout, etc).
/// </summary>
[Preserve(AllMembers = true)]
public sealed record VKIDResponseResult
{
    /// <summary>
    /// Logout counts as successful only when this is 1. It stays 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("response")]
    public int Response { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; init; }
}

/// <summary>
/// User info result from VK ID API.
/// </summary>
[Preserve(AllMembers = true)]
public sealed record VKIDUserInfoResult
{
    /// <summary>
    /// Null when absent, and GetUserInfoAsync returns that null as-is.
    /// </summary>
    [JsonPropertyName("user")]
    public VKIDUserInfo? User { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
