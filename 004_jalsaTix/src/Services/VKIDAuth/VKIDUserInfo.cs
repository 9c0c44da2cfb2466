/*
 * Deserialization target for the VK ID user endpoint. JsonPropertyName maps the snake_case JSON
 * keys onto the properties, and every property is a nullable string, so absent fields come back as
 * null.
 */
using System.Text.Json.Serialization;
using jalsaTix.Models;

namespace jalsaTix.Services.VKIDAuth;

/// <summary>
/// Данные пользователя VK ID из user endpoint.
/// </summary>
[Preserve(AllMembers = true)]
public sealed record VKIDUserInfo
{
    [JsonPropertyName("user_id")]
    public string? UserId { get; init; }

    [JsonPropertyName("first_name")]
    public string? FirstName { get; init; }

    [JsonPropertyName("last_name")]
    public string? LastName { get; init; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("phone")]
    public string? Phone { get; init; }

    [JsonPropertyName("birthday")]
    public string? Birthday { get; init; }
}
