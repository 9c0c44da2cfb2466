namespace jalsaTix.Services.EmailAuth;

/// <summary>
/// The stored tokens of one jalsaTix session and the e-mail it signed in with. Times are UTC;
/// SessionExpiresAt is the absolute end, past which no refresh renews the session.
/// </summary>
public sealed record SessionTokenSet(
    string AccessToken,
    DateTime AccessTokenExpiresAt,
    string RefreshToken,
    DateTime RefreshTokenExpiresAt,
    DateTime SessionExpiresAt,
    string? LoginEmail);
