using System.Text.Json.Serialization;

namespace jalsaTix.Services.TBankAuth;

/// <summary>Данные пользователя T-ID.</summary>
public sealed record TBankUserInfo
{
	/// <summary>
	/// Номер телефона пользователя (E.164).
	/// </summary>
	[JsonPropertyName("phone_number")]
	public string? PhoneNumber { get; init; }

	/// <summary>
	/// Email пользователя.
	/// </summary>
	[JsonPropertyName("email")]
	public string? Email { get; init; }

	/// <summary>
	/// Имя пользователя.
	/// </summary>
	[JsonPropertyName("given_name")]
	public string? GivenName { get; init; }

	/// <summary>
	/// Фамилия пользователя.
	/// </summary>
	[JsonPropertyName("family_name")]
	public string? FamilyName { get; init; }

	/// <summary>
	/// Отчество пользователя.
	/// </summary>
	[JsonPropertyName("middle_name")]
	public string? MiddleName { get; init; }

	/// <summary>
	/// Дата рождения пользователя.
	/// </summary>
	[JsonPropertyName("birthdate")]
	public string? Birthdate { get; init; }
}
